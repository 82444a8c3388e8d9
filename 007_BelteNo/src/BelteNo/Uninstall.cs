using System;
using System.Windows.Forms;

namespace BelteNo
{
    /// <summary>
    /// DECLARATIONS ONLY: the uninstall form is written by the installer work.
    /// </summary>
    public class Uninstall : Form
    {
        public Uninstall(string uniqueID, bool open) { throw new NotImplementedException(); }
    }
}
