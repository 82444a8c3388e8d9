/*
 * Removal runs on a background thread started from Load, so the form and its label are on screen
 * while ActionPrep.PrepareAction, given OpenApp, calls BeginUninstall as its callback. After
 * PrepareAction returns, the worker closes the form through Invoke. BeginUninstall stops with a
 * message box and false when the widget list cannot be read or the ID is not in it; otherwise it
 * changes widgets.xml and the files on disk in a fixed order and returns true.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Xml;
using BelteNo.Config;

namespace BelteNo
{
    /// <summary>
    /// Form that waits for the main application to close, then removes one widget: tells its
    /// configurator, drops its entry from widgets.xml, and deletes the files its install record
    /// names, then the record.
    /// </summary>
    public class Uninstall : Form
    {
        private Label LblUnloading;

        private string UniqueID;
        private bool OpenApp;
        private Thread workerThread;

        private void InitializeComponent()
        {
            this.LblUnloading = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // LblUnloading
            // 
            this.LblUnloading.Location = new System.Drawing.Point(24, 88);
            this.LblUnloading.Name = "LblUnloading";
            this.LblUnloading.Size = new System.Drawing.Size(198, 44);
            this.LblUnloading.Text = "Unloading FEWidgets Application...";
            // 
            // Uninstall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.LblUnloading);
            this.Name = "Uninstall";
            this.Text = "Widget Uninstaller";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Uninstall_Load);
            this.ResumeLayout(false);
        }

        public Uninstall(string uniqueID, bool open)
        {
            UniqueID = uniqueID;
            OpenApp = open;
            InitializeComponent();
        }

        private void Uninstall_Load(object sender, EventArgs e)
        {
            workerThread = new Thread(new ThreadStart(this.DoUninstall));
            // As a background thread it does not keep the process alive by itself.
            workerThread.IsBackground = true;
            workerThread.Start();
        }
        private void DoUninstall()
        {
            ActionPrep.PrepareAction(OpenApp, new DoActionEventHandler(BeginUninstall));
            // Close must run on the form's own thread, so the worker hands it over with Invoke and
            // waits for it.
            Invoke(new EventHandler(closeForm));
        }
        public void closeForm(object s, EventArgs e)
        {
            Close();
        }
        private bool BeginUninstall()
        {
            string app = ConfigProvider.AppPath;
            Dictionary<string, WInfo> widgets = WidgetInstaller.GetWidgets();
            if (widgets == null)
            {
                // A null list means WidgetInstaller failed, and its LastError text is shown.
                FMessageBox.Show(WidgetInstaller.LastError);
                return false;
            }
            if (!widgets.ContainsKey(UniqueID))
            {
                FMessageBox.Show(UniqueID + " is not installed.");
                return false;
            }
            // An empty Configurator means none is run. For an ID abc the child's argument is
            // written as "\"abc\"", which command-line parsing turns into "abc" with its quotes,
            // so stripping the ends leaves abc.
            if (widgets[UniqueID].Configurator != "")
            {
                // The child strips the first and last characters of the ID, so the quotes must
                // reach it.
                ProcessStarter.CreateProcess(app + "\\WInstaller.exe", "-confun \"\\\"" + UniqueID + "\\\"\"", null, true);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(app + "\\widgets.xml");
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("Widget"))
            {
                if (e.GetAttribute("UniqueID") == UniqueID)
                {
                    doc.DocumentElement.RemoveChild(e);
                    // Leaves the loop at once, so only the first matching entry is removed.
                    break;
                }
            }
            // The file is written back even when no entry matched.
            doc.Save(app + "\\widgets.xml");
            string record = app + "\\installed\\" + UniqueID + ".txt";
            if (File.Exists(record))
            {
                // Each line of the record is a path relative to the application folder.
                foreach (string f in File.ReadAllLines(record))
                    File.Delete(app + "\\" + f);
                File.Delete(record);
            }
            // The widget's own folder goes too once no file is left in it.
            string folder = app + "\\widgets\\" + UniqueID;
            // A file anywhere below the folder keeps it; otherwise the recursive delete also
            // removes any empty subfolders.
            if (Directory.Exists(folder) && Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Length == 0)
                Directory.Delete(folder, true);
            return true;
        }
    }
}
