/*
 * Defines a void window-change callback taking processChanged and inMyProcess flags.
 */
using System.Xml.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Resources;
using System.Drawing.Imaging;

namespace BelteNo
{
    public delegate void WindowChangedHandler(bool processChanged, bool inMyProcess);
}
