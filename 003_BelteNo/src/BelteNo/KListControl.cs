using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNo
{
    /// <summary>
    /// DECLARATIONS ONLY: the list is written by the KListControl work.
    /// </summary>
    public class KListControl : UserControl
    {
        public interface IKListItem
        {
            KListControl Parent { get; set; }
            Rectangle Bounds { get; set; }
            int XIndex { get; set; }
            int YIndex { get; set; }
            string Text { get; set; }
            object Value { get; set; }
            bool Selected { get; set; }
            void Render(Graphics g, Rectangle bounds);
        }

        public enum KListLayout { Vertical, Float }

        public event EventHandler SelectedItemChanged;
        public event EventHandler SelectedItemClicked;

        public int ItemHeight { get; set; }
        public int MaxVelocity { get; set; }
        public new KListLayout Layout { get; set; }
        public IKListItem SelectedItem { get { throw new NotImplementedException(); } }

        public void Clear() { throw new NotImplementedException(); }
        public void ItemToTop() { throw new NotImplementedException(); }
        public void AddItem(string text, object value) { throw new NotImplementedException(); }
        public void AddItem(string text, object value, IKListItem item) { throw new NotImplementedException(); }
        public void AddItem(string text, object value, Image back, Image backSelected) { throw new NotImplementedException(); }
    }
}
