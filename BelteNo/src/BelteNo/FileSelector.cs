/*
 * Shows a dialog for browsing folders and picking a file, or a folder when OnlyDirs is true, and
 * hands the choice back through SelectedFile. Callers set StartPath, OnlyDirs and Pattern before
 * the form loads, because Load reads them. Load loads four background bitmaps and calls Navigate,
 * which refills WList with a "..." parent entry, the subfolders and then the matching files.
 * Tapping a folder item navigates, and tapping a file item chooses it and closes. OK accepts the
 * selection according to the mode, and Cancel clears SelectedFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using BelteNo.Config;

namespace BelteNo
{
    public class FileSelector : Form
    {
        public FileSelector()
        {
            InitializeComponent();
        }

        public string StartPath = null;
        public string SelectedFile = null;
        public bool OnlyDirs = false;

        private Image back;
        private Image backSel;
        private Image fback;
        private Image fbackSel;

        private IContainer components;
        private MainMenu mainMenu1;
        private KListControl WList;
        private MenuItem menuItem1;
        private MenuItem menuItem2;

        /// <summary>
        /// Defaults to a single "*", so every file is listed until Pattern is set; a value such as
        /// "*.txt|*.jpg" splits on '|' into two patterns, and each is given to Directory.GetFiles
        /// on its own.
        /// </summary>
        private string[] _Patterns = { "*" };
        public string Pattern
        {
            set
            {
                _Patterns = value.Split('|');
            }
        }

        private void FileSelector_Load(object sender, EventArgs e)
        {
            // With no StartPath given, browsing starts in the application folder.
            if (StartPath == null)
                StartPath = ConfigProvider.AppPath;

            back = new Bitmap(File.OpenRead(ConfigProvider.AppPath + "\\images\\app\\FileBack.jpg"));
            backSel = new Bitmap(File.OpenRead(ConfigProvider.AppPath + "\\images\\app\\FileBackSel.jpg"));
            fback = new Bitmap(File.OpenRead(ConfigProvider.AppPath + "\\images\\app\\FolderBack.jpg"));
            fbackSel = new Bitmap(File.OpenRead(ConfigProvider.AppPath + "\\images\\app\\FolderBackSel.jpg"));

            WList.Height = this.ClientSize.Height;
            WList.Width = this.Width;

            WList.Layout = KListControl.KListLayout.Vertical;

            Navigate(StartPath);
        }

        void WList_SelectedItemClicked(object sender, EventArgs e)
        {
            KListControl.IKListItem li = this.WList.SelectedItem;
            if (li is FolderKListItem)
            {
                if ((string)li.Value == "...")
                {
                    // The last '\' or '/' in StartPath marks the parent: at index 0, as in
                    // "\Temp", the parent is the root "\"; otherwise the text before it is kept,
                    // so "\My Documents\Notes" becomes "\My Documents".
                    if (StartPath.LastIndexOfAny(new char[] { '\\', '/' }) == 0)
                        Navigate("\\");
                    else
                        Navigate(StartPath.Substring(0, StartPath.LastIndexOfAny(new char[] { '\\', '/' })));
                }
                else
                    Navigate((string)li.Value);
            }
            else
            {
                this.SelectedFile = (string)li.Value;
                this.Close();
            }
        }

        private void Navigate(string path)
        {
            WList.Clear();

            // A trailing backslash is dropped so the parent step above cuts at the right
            // separator; for the root "\" this leaves StartPath empty, but the root gets no "..."
            // entry to go up from.
            if (path[path.Length - 1] == '\\')
                StartPath = path.Substring(0, path.Length - 1);
            else
                StartPath = path;

            FolderKListItem fi = null;
            string[] dirs = Directory.GetDirectories(path);

            if (path != "\\")
            {
                fi = new FolderKListItem(this.WList, null, null, fback, fbackSel);
                // The "..." entry's Value is the literal "..." that the click and OK handlers test
                // for, while each folder entry below carries its full path.
                WList.AddItem("...","...", fi);
            }

            foreach (string dir in dirs)
            {
                fi = new FolderKListItem(this.WList, null, null, fback, fbackSel);
                WList.AddItem(Path.GetFileName(dir) + "\\", dir, fi);
            }
            dirs = null;
            // Files always follow all folders, and in folder mode they are not listed at all.
            if (!OnlyDirs)
            {
                List<string> files = GetFilesByPatterns(path);
                foreach (string file in files)
                {
                    WList.AddItem(Path.GetFileName(file), file, back, backSel);
                }
                files.Clear();
                files = null;
            }
        }

        /// <summary>
        /// Calls Directory.GetFiles once per pattern and sorts the combined full paths; they all
        /// share one folder, so the order follows the file names, and a file matching two patterns
        /// appears twice.
        /// </summary>
        private List<string> GetFilesByPatterns(string path)
        {
            List<string> result = new List<string>();

            foreach (string pat in _Patterns)
            {
                string[] files = Directory.GetFiles(path, pat);
                foreach (string f in files)
                {
                    result.Add(f);
                }
            }

            result.Sort();
            return result;
        }

        private void menuItem1_Click(object sender, EventArgs e)
        {
            if (this.WList.SelectedItem != null)
            {
                // In file mode a selected folder is ignored by OK; folders are entered by tapping.
                // In folder mode the parent entry "..." is ignored the same way.
                if ((OnlyDirs && (string)WList.SelectedItem.Value != "...") || !(WList.SelectedItem is FolderKListItem))
                {
                    this.SelectedFile = (string)WList.SelectedItem.Value;
                    this.Close();
                }
            }
        }

        private void menuItem2_Click(object sender, EventArgs e)
        {
            // Cancel leaves SelectedFile null, which tells the caller that nothing was chosen.
            this.SelectedFile = null;
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            // Only back is tested because Load creates all four bitmaps together, and the list
            // items only hold references to them.
            if (back != null)
            {
                back.Dispose();
                back = null;
                backSel.Dispose();
                backSel = null;
                fback.Dispose();
                fback = null;
                fbackSel.Dispose();
                fbackSel = null;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.WList = new KListControl();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem1);
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "OK";
            this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
            // 
            // WList
            // 
            this.WList.ItemHeight = 40;
            this.WList.Location = new System.Drawing.Point(0, 0);
            this.WList.MaxVelocity = 60;
            this.WList.Name = "WList";
            this.WList.Size = new System.Drawing.Size(240, 268);
            this.WList.TabIndex = 0;
            this.WList.SelectedItemClicked += new System.EventHandler(this.WList_SelectedItemClicked);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "Cancel";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // FileSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.WList);
            this.Menu = this.mainMenu1;
            this.Name = "FileSelector";
            this.Text = "Select File";
            this.Load += new System.EventHandler(this.FileSelector_Load);
            this.ResumeLayout(false);
        }
    }
}
