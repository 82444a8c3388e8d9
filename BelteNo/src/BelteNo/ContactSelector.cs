/*
 * Shows every Pocket Outlook contact in a scrolling list and returns the chosen contact's item id
 * and text through public fields when the form closes. Load fills the list from a shared Outlook
 * session, giving each item the same two background images. A tap on the selected item or OK
 * copies its Value and Text, while Cancel clears the id, so callers read SelectedOID after
 * closing.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.WindowsMobile.PocketOutlook;
using BelteNo.Config;

namespace BelteNo {
    public class ContactSelector : Form {
        /// <summary>
        /// Holds the contact's ItemId as text, taken from the list item's Value; it is null after
        /// Cancel or if nothing was ever picked.
        /// </summary>
        public string SelectedOID;
        public string SelectedName;
        private System.Drawing.Image back;
        private System.Drawing.Image backSel;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MainMenu mainMenu1;
        private KListControl WList;
        private System.Windows.Forms.MenuItem MnuOK;
        private System.Windows.Forms.MenuItem MnuCancel;

        public ContactSelector() {
            InitializeComponent();
        }

        private void ContactSelector_Load(object sender, EventArgs e) {
            // Expand the list to fit the form
            WList.Height = ClientSize.Height;
            WList.Width = Width;

            WList.Layout = KListControl.KListLayout.Vertical;
            WList.Clear();

            // The shared session is taken here and released once the contacts are copied into the
            // list.
            OutlookSession pocketSession = SharedOutlookSession.Reference();

            // Both bitmaps are shared by every list item and kept in fields so they outlive Load;
            // Dispose frees them.
            back = new System.Drawing.Bitmap(System.IO.File.OpenRead(ConfigProvider.AppPath + "\\images\\app\\ContactsBack.jpg"));
            backSel = new System.Drawing.Bitmap(System.IO.File.OpenRead(ConfigProvider.AppPath + "\\images\\app\\ContactsBackSel.jpg"));
            foreach (Contact C in pocketSession.Contacts.Items) {
                    WList.AddItem(C.ToString(), C.ItemId.ToString(), back, backSel);
            }
            SharedOutlookSession.Release();
         
        }

        private void WList_SelectedItemClicked(object sender, EventArgs e) {
            KListControl.IKListItem selItem = WList.SelectedItem;
            SelectedOID = (string)(selItem.Value);
            SelectedName = selItem.Text;
            Close();
        }

        private void MnuOK_Click(object sender, EventArgs e) {
            // OK with no selection closes without touching either field.
            if (WList.SelectedItem != null) {
                KListControl.IKListItem selItem = WList.SelectedItem;
                SelectedOID = (string)(selItem.Value);
                SelectedName = selItem.Text;
            }
            Close();
        }

        private void MnuCancel_Click(object sender, EventArgs e) {
            // SelectedName is left unchanged, so callers should test SelectedOID instead.
            SelectedOID = null;
            Close();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            // Only back is tested because Load creates both images together.
            if (back != null) {
                back.Dispose();
                back = null;
                backSel.Dispose();
                backSel = null;
            }

            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContactSelector));
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.MnuOK = new System.Windows.Forms.MenuItem();
            this.MnuCancel = new System.Windows.Forms.MenuItem();
            this.WList = new global::BelteNo.KListControl();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.MnuOK);
            this.mainMenu1.MenuItems.Add(this.MnuCancel);
            // 
            // MnuOK
            // 
            this.MnuOK.Text = "OK";
            this.MnuOK.Click += new System.EventHandler(this.MnuOK_Click);
            // 
            // MnuCancel
            // 
            this.MnuCancel.Text = "Cancel";
            this.MnuCancel.Click += new System.EventHandler(this.MnuCancel_Click);
            // 
            // WList
            // 
            this.WList.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Bold);
            this.WList.ForeColor = System.Drawing.Color.White;
            this.WList.ItemHeight = 40;
            this.WList.Location = new System.Drawing.Point(0, 0);
            this.WList.MaxVelocity = 60;
            this.WList.Name = "WList";
            this.WList.Size = new System.Drawing.Size(240, 268);
            this.WList.TabIndex = 0;
            this.WList.SelectedItemClicked += new System.EventHandler(this.WList_SelectedItemClicked);
            // 
            // ContactSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.WList);
            this.Menu = this.mainMenu1;
            this.MinimizeBox = false;
            this.Name = "ContactSelector";
            this.Text = "Select File";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ContactSelector_Load);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
