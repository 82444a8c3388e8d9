using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNo
{
    /// <summary>
    /// Finger list: its items draw themselves, one row under the other. A drag scrolls it, and on
    /// release it glides on at the last drag speed, held to MaxVelocity pixels a step, slowing
    /// down; a tap selects the item under the finger. Items keep their Bounds in list coordinates
    /// (the first row at 0); Render gets them moved by the scroll.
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

        /// <summary>
        /// Vertical: every row ItemHeight high. Float: every row as high as its text needs at the
        /// list's width, ItemHeight at least, so long captions wrap onto more lines.
        /// </summary>
        public enum KListLayout { Vertical, Float }

        /// <summary>
        /// Raised by a tap on another item than the selected one, before SelectedItemClicked.
        /// </summary>
        public event EventHandler SelectedItemChanged;
        /// <summary>
        /// Raised by every tap on an item, once it is the selected item.
        /// </summary>
        public event EventHandler SelectedItemClicked;

        /// <summary>
        /// A press that moves less than this many pixels is a tap, not a drag.
        /// </summary>
        private const int TapMove = 5;
        /// <summary>
        /// A drag glides on only when the finger moved within this many milliseconds of release.
        /// </summary>
        private const int GlideWait = 100;

        private List<IKListItem> m_items = new List<IKListItem>();
        private IKListItem m_selected = null;
        private int m_itemHeight = 40;
        private int m_maxVelocity = 60;
        private KListLayout m_layout = KListLayout.Vertical;

        // Scroll: how far the list is moved up, and the height of all rows.
        private int m_offset = 0;
        private int m_height = 0;

        // Finger: pressed, moved far enough to be a drag, where it was pressed and last seen, when
        // it last moved; a press that stops a glide selects nothing.
        private bool m_down = false;
        private bool m_dragging = false;
        private bool m_stopped = false;
        private int m_downY;
        private int m_lastY;
        private int m_moved;

        // Glide after a drag: pixels a step, up positive.
        private int m_velocity = 0;
        private Timer m_timer;

        public KListControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
            m_timer = new Timer();
            m_timer.Interval = 40;
            m_timer.Tick += new EventHandler(Glide);
        }

        public int ItemHeight
        {
            get { return m_itemHeight; }
            set
            {
                m_itemHeight = value;
                Arrange();
            }
        }

        /// <summary>
        /// The most pixels the list glides in one step after a drag.
        /// </summary>
        public int MaxVelocity
        {
            get { return m_maxVelocity; }
            set { m_maxVelocity = value; }
        }

        public new KListLayout Layout
        {
            get { return m_layout; }
            set
            {
                m_layout = value;
                Arrange();
            }
        }

        /// <summary>
        /// The item last tapped, null when none is (or after Clear).
        /// </summary>
        public IKListItem SelectedItem
        {
            get { return m_selected; }
        }

        public void Clear()
        {
            // The items are not disposed: CheckedKListItem and TxtKListItem dispose what all their
            // rows share.
            m_timer.Stop();
            m_items.Clear();
            m_selected = null;
            m_offset = 0;
            m_height = 0;
            Invalidate();
        }

        /// <summary>
        /// Scrolls the selected item to the top of the list, even past the end of the list.
        /// </summary>
        public void ItemToTop()
        {
            if (m_selected == null)
                return;
            m_timer.Stop();
            m_offset = m_selected.Bounds.Top;
            Invalidate();
        }

        public void AddItem(string text, object value)
        {
            Add(new KListItem(this, text, value, null, null));
        }

        public void AddItem(string text, object value, IKListItem item)
        {
            item.Text = text;
            item.Value = value;
            Add(item);
        }

        public void AddItem(string text, object value, Image back, Image backSelected)
        {
            Add(new KListItem(this, text, value, back, backSelected));
        }

        private void Add(IKListItem item)
        {
            item.Parent = this;
            m_items.Add(item);
            Place(item, m_items.Count - 1);
            Invalidate();
        }

        /// <summary>
        /// Lays out row index under the rows before it.
        /// </summary>
        private void Place(IKListItem item, int index)
        {
            int height = m_itemHeight;
            if (m_layout == KListLayout.Float && !string.IsNullOrEmpty(item.Text))
            {
                Size text = TextRenderer.MeasureText(item.Text, Font, new Size(Math.Max(1, ClientSize.Width - 20), 0), TextFormatFlags.WordBreak);
                height = Math.Max(m_itemHeight, text.Height + 10);
            }
            int top = (index == 0) ? 0 : m_items[index - 1].Bounds.Bottom;
            item.Bounds = new Rectangle(0, top, ClientSize.Width, height);
            item.XIndex = 0;
            item.YIndex = index;
            m_height = item.Bounds.Bottom;
        }

        private void Arrange()
        {
            m_height = 0;
            for (int i = 0; i < m_items.Count; i++)
                Place(m_items[i], i);
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Arrange();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Arrange();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            using (SolidBrush b = new SolidBrush(BackColor))
                e.Graphics.FillRectangle(b, e.ClipRectangle);
            foreach (IKListItem item in m_items)
            {
                Rectangle r = item.Bounds;
                r.Offset(0, -m_offset);
                if (r.IntersectsWith(e.ClipRectangle))
                    item.Render(e.Graphics, r);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            m_stopped = m_timer.Enabled;
            m_timer.Stop();
            m_velocity = 0;
            m_down = true;
            m_dragging = false;
            m_downY = e.Y;
            m_lastY = e.Y;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!m_down)
                return;
            if (Math.Abs(e.Y - m_downY) >= TapMove)
                m_dragging = true;
            if (m_dragging && e.Y != m_lastY)
            {
                int move = m_lastY - e.Y;
                m_velocity = Math.Max(-m_maxVelocity, Math.Min(m_maxVelocity, move));
                m_moved = Environment.TickCount;
                ScrollBy(move);
                m_lastY = e.Y;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!m_down)
                return;
            m_down = false;
            if (m_dragging)
            {
                // A finger that rested before it was lifted lets the list stop.
                if (m_velocity != 0 && Environment.TickCount - m_moved < GlideWait)
                    m_timer.Start();
            }
            else if (!m_stopped)
                Tap(e.X, e.Y);
        }

        private void Glide(object sender, EventArgs e)
        {
            // Each step slows the glide by a tenth; it stops at either end.
            m_velocity = ScrollBy(m_velocity) ? m_velocity * 9 / 10 : 0;
            if (m_velocity == 0)
                m_timer.Stop();
        }

        /// <summary>
        /// Moves the list up by pixels (down when negative), kept between the first row at the
        /// top and the last row at the bottom (or where ItemToTop left it); false when it could
        /// not move.
        /// </summary>
        private bool ScrollBy(int pixels)
        {
            int most = Math.Max(m_offset, m_height - ClientSize.Height);
            int offset = Math.Max(0, Math.Min(most, m_offset + pixels));
            if (offset == m_offset)
                return false;
            m_offset = offset;
            Invalidate();
            return true;
        }

        private void Tap(int x, int y)
        {
            IKListItem hit = null;
            foreach (IKListItem item in m_items)
            {
                if (item.Bounds.Contains(x, y + m_offset))
                {
                    hit = item;
                    break;
                }
            }
            if (hit == null)
                return;
            if (hit != m_selected)
            {
                if (m_selected != null)
                    m_selected.Selected = false;
                hit.Selected = true;
                m_selected = hit;
                Invalidate();
                if (SelectedItemChanged != null)
                    SelectedItemChanged(this, EventArgs.Empty);
            }
            if (SelectedItemClicked != null)
                SelectedItemClicked(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
