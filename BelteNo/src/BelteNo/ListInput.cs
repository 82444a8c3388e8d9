/*
 * A modal dialog that shows a title and a drop-down list, built from a pipe-separated string by
 * ShowInput. Ok stores the selected item's value and closes; Cancel closes without storing.
 * ShowInput blocks in ShowDialog and returns whatever _Selected holds once the form closes.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace BelteNo
{
    public class ListInput : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem MnuOk;
        private System.Windows.Forms.MenuItem MnuCancel;
        private System.Windows.Forms.Label LblTitle;
        private System.Windows.Forms.ComboBox List;

        /// <summary>
        /// Stays "" unless Ok is chosen, so Cancel and closing the form return "".
        /// </summary>
        private string _Selected = "";

        public ListInput()
        {
            InitializeComponent();
        }

        protected override void Dispose( bool disposing )
        {
            if(disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.MnuOk = new System.Windows.Forms.MenuItem();
            this.MnuCancel = new System.Windows.Forms.MenuItem();
            this.LblTitle = new System.Windows.Forms.Label();
            this.List = new System.Windows.Forms.ComboBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.MnuOk);
            this.mainMenu1.MenuItems.Add(this.MnuCancel);
            // 
            // MnuOk
            // 
            this.MnuOk.Text = "Ok";
            this.MnuOk.Click += new System.EventHandler(this.MnuOk_Click);
            // 
            // MnuCancel
            // 
            this.MnuCancel.Text = "Cancel";
            this.MnuCancel.Click += new System.EventHandler(this.MnuCancel_Click);
            // 
            // LblTitle
            // 
            this.LblTitle.Location = new System.Drawing.Point(4, 9);
            this.LblTitle.Name = "LblTitle";
            this.LblTitle.Size = new System.Drawing.Size(233, 20);
            this.LblTitle.Text = "Input Value:";
            // 
            // List
            // 
            this.List.Location = new System.Drawing.Point(4, 33);
            this.List.Name = "List";
            this.List.Size = new System.Drawing.Size(236, 22);
            this.List.TabIndex = 1;
            // 
            // ListInput
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.List);
            this.Controls.Add(this.LblTitle);
            this.Menu = this.mainMenu1;
            this.Name = "ListInput";
            this.Text = "Input";
            this.ResumeLayout(false);
        }

        #endregion

        private void MnuOk_Click(object sender, EventArgs e)
        {
            // With no selection Ok also yields "".
            if (List.SelectedItem == null) _Selected = "";
            else _Selected = ((ListItem)List.SelectedItem).Value;
            Close();
        }

        private void MnuCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// With hasValues, options lists text and value pairs such as "Red|r|Blue|b"; a last part
        /// without its value is left out. Without it, each part is both text and value. Returns the
        /// value of the selected item, or an empty string.
        /// </summary>
        public string ShowInput(string title, string options, bool hasValues)
        {
            // A null title keeps the designer text "Input Value:".
            if (title != null) this.LblTitle.Text = title;

            // options must not be null. Items are appended to those already in the list, so
            // calling ShowInput again on the same form adds to the earlier entries.
            string[] strs = options.Split('|');

            if (hasValues)
            {
                // Steps by pairs; "Red|r|Blue|b" gives k = 0 and k = 2, adding Red/r and Blue/b.
                for (int k = 0; k + 1 < strs.Length; k += 2)
                {
                    ListItem li = new ListItem();
                    li.Text = strs[k];
                    li.Value = strs[k + 1];
                    List.Items.Add(li);
                }
            }
            else
            {
                for (int k = 0; k < strs.Length; k ++)
                {
                    ListItem li = new ListItem();
                    li.Text = strs[k];
                    li.Value = strs[k];
                    List.Items.Add(li);
                }
            }
            
            ShowDialog();
            return _Selected;
        }
    }
}
