using System;
using System.Drawing;
using System.Windows.Forms;
using BelteNo;

namespace FEWidgets
{
    /// <summary>
    /// Runs the widget surface on its own, in a window of its own; with -config it shows the main
    /// settings screen instead.
    /// </summary>
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-config")
                Application.Run(new MainConfigFlash());
            else
                Application.Run(new FEWidgetsForm());
        }
    }

    /// <summary>
    /// The standalone window: as an IFormMarker it makes the surface take the application folder
    /// from its own assembly.
    /// </summary>
    public class FEWidgetsForm : Form, IFormMarker
    {
        public FEWidgetsControl FEWControl;

        public FEWidgetsForm()
        {
            Text = "FEWidgets";
            ClientSize = new Size(240, 268);
            FEWControl = new FEWidgetsControl();
            FEWControl.Dock = DockStyle.Fill;
            Controls.Add(FEWControl);
        }
    }
}
