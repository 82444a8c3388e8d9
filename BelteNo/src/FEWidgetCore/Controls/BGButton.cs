/*
 * Provides a user control drawn as an image button. OnPaint draws the normal or pressed image at
 * the top-left corner, or clears the control to BackColor, and then centers BtnText. Mouse down
 * and up toggle Pressed and repaint, so the pressed image shows only while the button is held.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;

namespace FEWidgetCore.Controls
{
    public class BGButton : UserControl
    {
        private Image _Back = null;
        private Image _BackPressed = null;
        private string _text = "";

        private bool Pressed;
        private IContainer components;
        StringFormat f = new StringFormat();
        public BGButton()
        {
            f.Alignment = StringAlignment.Center;
            f.LineAlignment = StringAlignment.Center;
            InitializeComponent();
        }

        /// <summary>
        /// Unlike BtnText, setting either image does not invalidate, so a new image appears at the
        /// next repaint.
        /// </summary>
        public Image BackIMage
        {
            get { return _Back; }
            set { _Back = value; }
        }

        public Image BackImagePressed
        {
            get { return _BackPressed; }
            set { _BackPressed = value; }
        }

        public string BtnText
        {
            get { return _text; }
            set { _text = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!this.Visible)
                return;

            if (this._Back != null)
            {
                if (!Pressed)
                {
                    e.Graphics.DrawImage(_Back, 0, 0);
                }
                else
                {
                    // With no pressed image set, the normal image is reused while the button is
                    // held.
                    if (_BackPressed == null)
                        e.Graphics.DrawImage(_Back, 0, 0);
                    else
                        e.Graphics.DrawImage(_BackPressed, 0, 0);
                }
            }
            else
            {
                e.Graphics.Clear(this.BackColor);
            }

            if (!String.IsNullOrEmpty(_text))
            {
                // The text color comes from the parent control's ForeColor, so painting text
                // requires a parent.
                using (SolidBrush brush = new SolidBrush(this.Parent.ForeColor))
                {
                    Rectangle r = new Rectangle(0, 0, this.Width, this.Height);
                    // The text box is inset 1 px on every side, so an 80x30 button centers its
                    // text in 1,1,78,28.
                    r.Offset(1, 1);
                    r.Width -= 2;
                    r.Height -= 2;
                    e.Graphics.DrawString(this._text, this.Font, brush, r, f);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            Pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void Dispose(Boolean disposing)
        {
            if (disposing && (components != null))
            components.Dispose();

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Text = "BGButton";
            this.AutoScroll = true;
        }
    }
}
