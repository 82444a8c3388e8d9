/*
 * Draws one row of a KListControl that shows a text label and an on/off switch image, and holds
 * the row's checked, selected, text, value, bounds and index state. The static constructor loads
 * the two switch bitmaps from embedded resources and makes one black pen, all shared by every row.
 * Dispose frees only the row's own StringFormat. Render paints in layers: a white fill, then
 * either a tiled background image (selected or plain) or, with no background image, a black
 * outline when selected, then the switch at the right, and last the text, kept clear of the switch
 * and drawn with the parent's font and fore color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Reflection;
using BelteNo.Config;

namespace BelteNo
{
    public class CheckedKListItem : KListControl.IKListItem, IDisposable
    {
        private bool _Checked;
        static Bitmap OnBmp;
        static Bitmap OffBmp;
        static Pen BlackPen;

        /// <summary>
        /// Setting Checked only stores the flag and triggers no redraw; the other switch bitmap
        /// appears on the next Render.
        /// </summary>
        public bool Checked
        {
            get
            {
                return _Checked;
            }
            set
            {
                _Checked = value;
            }
        }

        /// <summary>
        /// Runs once, before the type is first used, so the null checks pass on that single run. If
        /// loading a resource throws, the exception escapes the static constructor and the type
        /// fails to initialize on every later use.
        /// </summary>
        static CheckedKListItem()
        {
            if (OnBmp == null)
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                OnBmp = new Bitmap(ResourceExtractor.ExtractResource("on-switch.jpg", thisAssembly));
                OffBmp = new Bitmap(ResourceExtractor.ExtractResource("off-switch.jpg", thisAssembly));
            }

            if (BlackPen == null)
            {
                BlackPen = new Pen(Color.Black);
            }
        }

        /// <summary>
        /// When backImg is null, Render draws no background image and marks a selected row with an
        /// outline instead.
        /// </summary>
        Image backImg;
        Image backImgSel;

        StringFormat m_stringFormat = new StringFormat();
        KListControl m_parent;
        Rectangle m_bounds;
        string m_text;
        object m_value;
        /// <summary>
        /// Both indexes stay at -1 until XIndex and YIndex are set.
        /// </summary>
        int m_x = -1;
        int m_y = -1;
        bool m_selected;

        public CheckedKListItem(KListControl parent, string text, object value,Image back, Image backSel)
        {
            backImg = back;
            backImgSel = backSel;

            m_parent = parent;
            m_text = text;
            m_value = value;
            // Text starts at the leading edge and is centered vertically in the row.
            m_stringFormat.Alignment = StringAlignment.Near;
            m_stringFormat.LineAlignment = StringAlignment.Center;
            
        }
        /// <summary>
        /// Releases this row's own resources; the shared static bitmaps and pen stay for the other
        /// rows.
        /// </summary>
        public virtual void Dispose()
        {
            m_stringFormat.Dispose();
            
            // Render reads Parent for the text font and color, so a row with text must not be
            // rendered after Dispose.
            m_parent = null;
        }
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
            get
            {
                return m_x;
            }


            set
            {
                m_x = value;
            }

        }
        public int YIndex
        {
            get
            {
                return m_y;
            }
            set
            {
                m_y = value;
            }

        }
        public virtual void Render(Graphics g, Rectangle bounds)
        {
            // The white fill clears the whole row first, so the tiles and the switch draw over a
            // known color.
            using (SolidBrush b = new SolidBrush(Color.White))
            {
                g.FillRectangle(b, bounds);
            }
            if (backImg !=null)
            {
                if (m_selected == true)
                {
                    // Tiles the background image across the row. It is drawn before the switch, so
                    // an opaque background does not cover it.
                    for (int i = bounds.Left ; i < bounds.Right; i += backImgSel.Width)
                    {
                        g.DrawImage(backImgSel, i, bounds.Top);
                    }
                }
                else
                {
                    // Each tile is drawn at its natural size from the left edge, and the last one
                    // may run past bounds.Right. For example, a 40-pixel-wide image across a
                    // 100-pixel row is drawn at offsets 0, 40 and 80.
                    for (int i = bounds.Left; i < bounds.Right; i += backImg.Width)
                    {
                        g.DrawImage(backImg, i, bounds.Top);
                    }
                }
            }else if (m_selected == true)
            {
                Rectangle rtSel = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
                // A one-pixel pen draws past the right and bottom edges of the rectangle it is
                // given, so trimming one pixel from each size keeps the outline inside the row.
                rtSel.Width -= 1;
                rtSel.Height -= 1;
                g.DrawRectangle(BlackPen, rtSel);
            }
            if (OnBmp != null)
            {
                ImageAttributes ia = new ImageAttributes();
                // Pure magenta (255, 0, 255) is the color key, so those pixels in the switch
                // bitmap are drawn transparent.
                ia.SetColorKey(Color.FromArgb(255, 0, 255), Color.FromArgb(255, 0, 255));

                if (_Checked)
                {
                    // The switch sits 5 pixels in from the right edge and is centered vertically.
                    // For a row at Top 100 with height 40 and a 20-pixel-high bitmap, the top is
                    // 100 + (40 - 20) / 2 = 110.
                    Rectangle DestRect = new Rectangle(bounds.Right - OnBmp.Width - 5, bounds.Top +(bounds.Height-OnBmp.Height)/2, 
                                                                                                                OnBmp.Width, OnBmp.Height);
                    g.DrawImage(OnBmp, DestRect, 0, 0, OnBmp.Width, OnBmp.Height, GraphicsUnit.Pixel, ia);
                }
                else
                {
                    Rectangle DestRect = new Rectangle(bounds.Right - OffBmp.Width - 5, bounds.Top + (bounds.Height-OffBmp.Height)/2,
                                                                                                                OffBmp.Width, OffBmp.Height);
                    g.DrawImage(OffBmp, DestRect, 0, 0, OffBmp.Width, OffBmp.Height, GraphicsUnit.Pixel, ia);
                }
                ia.Dispose();
            }

            if (!String.IsNullOrEmpty(m_text))
            {
                using (SolidBrush br = new SolidBrush(Parent.ForeColor))
                {
                    // Text width is cut by the switch width plus 10, so the text stops short of the
                    // switch.
                    Rectangle rtText = new Rectangle(bounds.X, bounds.Y, (bounds.Width - (OffBmp.Width + 10)), bounds.Height);
                    // The box then shrinks by one pixel on every side. For bounds (0, 0, 200, 40)
                    // and a 40-pixel switch, the width is 200 - 50 = 150, and the final box is (1,
                    // 1, 148, 38). The off bitmap's width is used even when the on bitmap is
                    // shown.
                    rtText.Offset(1, 1);
                    rtText.Width = rtText.Width - 2;
                    rtText.Height = rtText.Height - 2;
                    g.DrawString(m_text, Parent.Font, br, rtText, m_stringFormat);
                }
            }
        }
    }
}
