/*
 * Represents one row of a KListControl: it holds the text, an arbitrary value, the selection
 * state, the bounds and a grid position, and it draws itself. Render tiles the normal or selected
 * background image across the row, or fills a solid color when no image was given, then writes the
 * text in the parent's font and color. The images are passed in and are not disposed here. Dispose
 * only drops the references to them and to the parent, so whoever created the images keeps
 * ownership of them.
 */
using System;
using System.Drawing;

namespace BelteNo
{
    /// <summary>
    /// Basic list item
    /// </summary>
    public class KListItem : KListControl.IKListItem, IDisposable
    {
        private Image backImg;
        private Image backImgSel;

        /// <summary>
        /// Parent container
        /// </summary>
        private KListControl m_parent = null;

        /// <summary>
        /// Item bounds
        /// </summary>
        private Rectangle m_bounds;

        /// <summary>
        /// Item text
        /// </summary>
        private string m_text;

        /// <summary>
        /// Item value
        /// </summary>
        private object m_value;

        /// <summary>
        /// If item is selected
        /// </summary>
        private bool m_selected;

        /// <summary>
        /// String format
        /// </summary>
        StringFormat m_stringFormat = new StringFormat();


        // Position 
        private int m_x = -1;
        /// <summary>
        /// Both grid positions stay -1 until they are set through XIndex and YIndex.
        /// </summary>
        private int m_y = -1;

        static KListItem()
        {
        }

        /// <summary>
        /// Construct default KListItem
        /// </summary>
        public KListItem(KListControl parent, string text, object value, Image backImg, Image backImgSel)
        {
            this.backImg = backImg;
            this.backImgSel = backImgSel;
            m_parent = parent;
            m_text = text;
            m_value = value;
            // Text is left-aligned and centered vertically within the row.
            m_stringFormat.Alignment = StringAlignment.Near;
            m_stringFormat.LineAlignment = StringAlignment.Center;
        }

        /// <summary>
        /// Dispose, removes all high overhead objects
        /// </summary>
        public virtual void Dispose()
        {
            // The images are released by reference only, since the same Image objects may be
            // shared, as with FileSelector, which disposes its own bitmaps.
            m_parent = null;
            this.backImg = null;
            this.backImgSel = null;
        }

        /// <summary>
        /// Indicates if item is selected
        /// </summary>
        public bool Selected
        {
            get
            {
                return m_selected;
            }
            set
            {
                m_selected = value;
            }
        }

        /// <summary>
        /// Gets and sets Item text
        /// </summary>
        public string Text
        {
            get
            {
                return m_text;
            }
            set
            {
                m_text = value;
            }
        }

        /// <summary>
        /// Gets and sets item value
        /// </summary>
        public object Value
        {
            get
            {
                return m_value;
            }
            set
            {
                m_value = value;
            }
        }

        /// <summary>
        /// Gets and sets item parent
        /// </summary>
        public KListControl Parent
        {
            get
            {
                return m_parent;
            }
            set
            {
                m_parent = value;
            }
        }

        /// <summary>
        /// Gets and sets the item bounds
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                return m_bounds;
            }
            set
            {
                m_bounds = value;
            }
        }

        public int XIndex
        {
            get{return m_x;}
            set{m_x = value;}
        }

        public int YIndex
        {
            get{return m_y;}
            set{m_y = value;}
        }

        public virtual void Render(Graphics g, Rectangle bounds)
        {
            // A local rectangle is used so the text inset further down does not change the
            // background area.
            Rectangle r = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);

            
            if ( backImg != null)
            {
                if (!m_selected)
                {
                    // Copies of the image are drawn at its own size, left to right, until x passes
                    // the right edge. For a 240-wide row and a 100-wide image, copies land at x 0,
                    // 100 and 200, and the last one runs past the edge.
                    int x = r.Left;
                    while (x < r.Right)
                    {
                        g.DrawImage(backImg, x, r.Top);
                        x += backImg.Width;
                    }
                }
                else
                {
                    int x = r.Left;
                    while (x < r.Right)
                    {
                        g.DrawImage(backImgSel, x, r.Top);
                        x += backImgSel.Width;
                    }
                }                
            }
            else
            {
                // Without a background image, the row is light blue when selected and light gray
                // otherwise.
                if(m_selected)
                {
                    using(SolidBrush b = new SolidBrush(Color.LightBlue))
                        g.FillRectangle(b, r);
                }
                else
                {
                    using(SolidBrush b = new SolidBrush(Color.LightGray))
                        g.FillRectangle(b, r);

                }
            }

            if (!string.IsNullOrEmpty(m_text))
            {                
                // Text drawing reads the parent's ForeColor and Font, so an item with text needs a
                // parent, and Dispose clears it.
                using (SolidBrush brush = new SolidBrush(m_parent.ForeColor))
                {
                    // This insets the text area 10 px from the left and 1 px from the top, right
                    // and bottom. For example, bounds 0,0,240,40 become 10,1,229,39.
                    r.Offset(10, 1);
                    r.Width -= 11;
                    r.Height -= 1;

                    g.DrawString(m_text, m_parent.Font, brush, r, m_stringFormat);
                }
            }
        }
        
    }
}
