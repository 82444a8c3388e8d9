/*
 * List item for a KListControl that shows a label on the left and a value in a right-hand column
 * TextWidth pixels wide. All items share one TextBox: each constructor stores the box it is given
 * in a static field, and the static SelectedControl marks the single item being edited. BeginEdit
 * copies the item's value into that box and shows it. While the box is visible, Render places it
 * over the value column of a selected item. EndEdit copies the text back, hides the box and clears
 * SelectedControl.
 */
using System.Drawing;
using System.Windows.Forms;
using System;

namespace BelteNo
{
    public class TxtKListItem : KListControl.IKListItem, IDisposable
    {
        static TextBox _TxtBox;
        private string _TextValue = "";
        public int TextWidth
        {
            get { return _TextWidth; }
            set { _TextWidth = value; }
        }
        private int _TextWidth = 100;
        /// <summary>
        /// The item whose value is in the shared TextBox, or null when no edit is open.
        /// </summary>
        static TxtKListItem SelectedControl = null;
        public string TextValue
        {
            get
            { 
                
                // While this item is being edited, the box holds its live value, so the getter
                // refreshes the stored copy from the box first.
                if(SelectedControl==this)
                    _TextValue = _TxtBox.Text;
                return _TextValue;
            }
            set
            {
                _TextValue = value;
            }
        }
        private static Pen BlackPen = null;


        private StringFormat m_stringFormat = new StringFormat();
        private KListControl m_parent;
        private Rectangle m_bounds;
        private int m_x = -1;
        private int m_y = -1;
        private string m_text;
        private object m_value;
        private bool m_selected = false;
        /// <summary>
        /// The pen is static and created once here; every item uses it for the selection border.
        /// </summary>
        static TxtKListItem()
        {
            SelectedControl = null;
            if (BlackPen == null)
                BlackPen = new Pen(Color.Black);
               
            SelectedControl = null;
        }

        public TxtKListItem(KListControl parent, string text, object value,TextBox t)
        {
            _TxtBox = t;
            m_parent = parent;

            m_text = text;

            m_value = value;

            m_stringFormat.Alignment = StringAlignment.Near;
            m_stringFormat.LineAlignment = StringAlignment.Center;

            
        }
        /// <summary>
        /// Releases this item's own resources; the shared TextBox and pen stay for the other items.
        /// Clears SelectedControl, which affects every item, not just this one.
        /// </summary>
        public virtual void Dispose()
        {
            m_stringFormat.Dispose();

            SelectedControl = null;
            m_parent = null;
        }

        public bool Selected
        {
            get { return m_selected; }
            set
            {
                m_selected = value;
            }
        }

        /// <summary>
        /// Precondition: an edit opened by BeginEdit, since SelectedControl is used without a null
        /// check. Returns the item that was being edited.
        /// </summary>
        public static TxtKListItem EndEdit()
        {
            TxtKListItem item = SelectedControl;

            SelectedControl.TextValue = _TxtBox.Text;
            SelectedControl = null;
            _TxtBox.Visible = false;
            
            return item;
        }
        /// <summary>
        /// Render moves the box only while drawing an item whose Selected flag is set. Invalidating
        /// the parent triggers that repaint.
        /// </summary>
        public void BeginEdit()
        {
            SelectedControl = this;
            _TxtBox.Text = _TextValue;
            _TxtBox.Visible = true;
            m_parent.Invalidate();
        }
        //Start Viewable Data

        public string Text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        public object Value
        {
            get { return m_value; }
            set { m_value = value; }
        }

        public KListControl Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public Rectangle Bounds
        {
            get { return m_bounds; }
            set { m_bounds = value; }
        }

        

        public int XIndex
        {
            get { return m_x; }
            set { m_x = value; }
        }
        public int YIndex
        {
            get { return m_y; }
            set { m_y = value; }
        }
        //End Viewable Data

        //render the whole control including the text
        public virtual void Render(Graphics g, Rectangle bounds)
        {
			// Each call first paints the whole cell white and then draws on top, so nothing from
			// an earlier paint remains.
			using (SolidBrush listbackground = new SolidBrush(System.Drawing.Color.White))
			{
				g.FillRectangle(listbackground, bounds);
           
			}
            if (m_selected)
            {


                // DrawRectangle's outline reaches X+Width and Y+Height, so the border is drawn one
                // pixel smaller to keep its right and bottom edges inside the cell.
                Rectangle r = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                r.Width -= 1;
                r.Height -= 1;
                g.DrawRectangle(BlackPen, r);
                // While the edit box is showing, the value text is not drawn, because the box
                // covers that spot.
                if (_TxtBox != null && _TxtBox.Visible)
                {
                    // Centres the box vertically and right-aligns it with a 10 px margin. Example:
                    // bounds (0, 40, 240, 30), box height 21 and TextWidth 100 give Top = 40 + 9/2
                    // = 44 and Left = 240 + 0 - 100 - 10 = 130.
                    _TxtBox.Top = bounds.Y + (bounds.Height - _TxtBox.Height) / 2;
                    _TxtBox.Width = _TextWidth;
                    _TxtBox.Left = bounds.Width + bounds.Left - _TextWidth - 10;
                }
                else if (!string.IsNullOrEmpty(_TextValue))
                {
					using (SolidBrush textbrush = new SolidBrush(m_parent.ForeColor))
					{
						// Uses the same right-hand column the box would occupy, inset by one pixel
						// on each side.
						Rectangle boundsValue = new Rectangle(bounds.Width + bounds.Left - _TextWidth - 10, bounds.Y, _TextWidth, bounds.Height);
						boundsValue.Offset(1, 1);
						boundsValue.Width -= 2;
						boundsValue.Height -= 2;
						g.DrawString(_TextValue, m_parent.Font, textbrush, boundsValue, m_stringFormat);                    
					}
                    
                }

                if (!string.IsNullOrEmpty(m_text))
                {
					using (SolidBrush textbrush = new SolidBrush(m_parent.ForeColor))
					{
						Rectangle boundsText = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
						boundsText.Offset(1, 1);
						boundsText.Width -= 2;
						boundsText.Height -= 2;
						g.DrawString(m_text, m_parent.Font, textbrush, boundsText, m_stringFormat);
                    
					}
                }
                
            }
            else
            {
                // The label area is narrowed by the shared box's width minus 10, so this branch
                // needs _TxtBox to have been set by a constructor.
                if (!string.IsNullOrEmpty(m_text))
                {
					using (SolidBrush textbrush = new SolidBrush(m_parent.ForeColor))
					{
						Rectangle boundsText = new Rectangle(bounds.X, bounds.Y, bounds.Width - (_TxtBox.Width - 10), bounds.Height);
						boundsText.Offset(1, 1);
						boundsText.Width -= 2;
						boundsText.Height -= 3;
						g.DrawString(m_text, m_parent.Font, textbrush, boundsText, m_stringFormat);
					}
                }
                if (!string.IsNullOrEmpty(_TextValue))
                {
					using (SolidBrush textbrush = new SolidBrush(m_parent.ForeColor))
					{
						Rectangle boundsValue = new Rectangle(bounds.Width + bounds.Left - _TextWidth - 10, bounds.Y, _TextWidth, bounds.Height);
						boundsValue.Offset(1, 1);
						boundsValue.Width -= 2;
						boundsValue.Height -= 2;
						g.DrawString(_TextValue, m_parent.Font, textbrush, boundsValue, m_stringFormat);
                    
					}
                }
            }

            

        }

    }
}
