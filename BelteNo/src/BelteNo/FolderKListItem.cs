/*
 * A KListItem subtype that only forwards its constructor arguments to the base class.
 */
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Imaging;
using BelteNo.Plugins.Interfaces;

namespace BelteNo
{
    public class FolderKListItem : KListItem
    {
        public FolderKListItem(KListControl parent, string text, object value, Image backImg, Image backImgSel)
            : base(parent, text, value, backImg, backImgSel)
        {
        }
    }
}
