/*
 * Form that imports the widget and provider packages waiting as zip archives in the install
 * folder. Loading the form starts a background thread. That thread runs the import through
 * ActionPrep.PrepareAction, so it happens while the main application is closed, and then closes
 * the form. Each archive is unpacked into install\temp, its def file goes to WidgetInstaller
 * together with shared provider and widget dictionaries, and the archive is deleted. Every change
 * to the form's controls goes through Invoke because it comes from the worker thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Drawing;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;
using Ionic.Zip;
using BelteNo.Win32API;
using WInstaller;
using BelteNo.Plugins.Interfaces;
using BelteNo.Plugins;
using BelteNo.Config;

namespace BelteNo
{
    public class WidgetImport : Form
    {
        private System.ComponentModel.IContainer components;

        private MainMenu mainMenu1;
        private ProgressBar ImportProgress;
        private Label label1;
        private Label LblDone;
        private Label LblUnloading;

        /// <summary>
        /// Passed to PrepareAction as its open flag, so the application is started again after the
        /// import.
        /// </summary>
        public bool OpenApp=false;
        public string AppPath = "";
        /// <summary>
        /// Unpack folder for the archive being processed, set to install\temp for each archive.
        /// </summary>
        public string ContentsPath = "";
        private Thread workerThread;
        #region Dispose
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
        #region Windows Form Designer generated code


        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.ImportProgress = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.LblDone = new System.Windows.Forms.Label();
            this.LblUnloading = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ImportProgress
            // 
            this.ImportProgress.Location = new System.Drawing.Point(42, 112);
            this.ImportProgress.Maximum = 6;
            this.ImportProgress.Name = "ImportProgress";
            this.ImportProgress.Size = new System.Drawing.Size(164, 20);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(42, 89);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(146, 20);
            this.label1.Text = "Importing New Widgets:";
            // 
            // LblDone
            // 
            this.LblDone.Location = new System.Drawing.Point(182, 88);
            this.LblDone.Name = "LblDone";
            this.LblDone.Size = new System.Drawing.Size(55, 20);
            // 
            // LblUnloading
            // 
            this.LblUnloading.Location = new System.Drawing.Point(24, 88);
            this.LblUnloading.Name = "LblUnloading";
            this.LblUnloading.Size = new System.Drawing.Size(198, 44);
            this.LblUnloading.Text = "Unloading FEWidgets Application...";
            // 
            // WidgetImport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.ControlBox = false;
            this.Controls.Add(this.LblUnloading);
            this.Controls.Add(this.LblDone);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImportProgress);
            this.Menu = this.mainMenu1;
            this.Name = "WidgetImport";
            this.Text = "Widget Importer";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.WidgetImport_Load);
            this.ResumeLayout(false);
        }

        #endregion
        private delegate void HideLoadingDelegate();
        private delegate void ProgressDelegate();
        private delegate void ProgressResetDelegate(string t);

        public WidgetImport()
        {
            AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);

            InitializeComponent();
        }

        private void WidgetImport_Load(object sender, EventArgs e)
        {
            ThreadStart start = new ThreadStart(this.DoImport);
            workerThread = new Thread(start);
            // A background thread does not keep the process alive once the form's message loop
            // ends.
            workerThread.IsBackground = true;
            workerThread.Start();
        }
        private void DoImport()
        {
            // Blocks this worker thread until the application has exited and the import is done,
            // then closes the form on the UI thread.
            ActionPrep.PrepareAction(OpenApp,new DoActionEventHandler(BeginImport));
            Invoke(new EventHandler(closeForm));
        }
        public void closeForm(object s, EventArgs e)
        {
            Close();
        }
        private bool BeginImport()
        {
            // The unloading label is hidden once PrepareAction has waited for the application to
            // exit.
            Invoke(new HideLoadingDelegate(this.HideLoading));
            Dictionary<string, PInfo> providers = WidgetInstaller.GetProviders();
            // Returns false with LastError set and no message shown, and the install folders are
            // not created in that case.
            if (providers == null)
                return false;
            Dictionary<string, WInfo> widgets = WidgetInstaller.GetWidgets();
            if (widgets == null)
                return false;
            if (!Directory.Exists(AppPath + "\\install"))
            {
                Directory.CreateDirectory(AppPath + "\\install");
            }
            if (!Directory.Exists(AppPath + "\\installed"))
            {
                Directory.CreateDirectory(AppPath + "\\installed");
            }
            // Only .zip files directly in the install folder are taken, not those in subfolders.
            string[] files = Directory.GetFiles(AppPath + "\\install", "*.zip");
            if (files != null && files.Length > 0)
            {
                int cfile = 0;
                foreach (string file in files)
                {
                    ZipFile z = null;
                    cfile++;
                    ContentsPath = AppPath + "\\install\\temp";
                    // install\temp is emptied before each archive so files from the previous
                    // package cannot be copied with this one.
                    if (Directory.Exists(ContentsPath))
                    {
                        Directory.Delete(ContentsPath, true);
                    }
                    Directory.CreateDirectory(AppPath + "\\install\\temp");
                    try
                    {
                        z = ZipFile.Read(file);
                        z.ExtractAll(ContentsPath, ExtractExistingFileAction.OverwriteSilently);
                        if (File.Exists(ContentsPath + "\\widget_def.xml"))
                        {
                            // The label reads total/current, e.g. "3/1" for the first of three
                            // archives, and the bar restarts at zero.
                            Invoke(new ProgressResetDelegate(this.ProgressReset), new object[] { files.Length.ToString() + "/" + cfile.ToString() });
                            // The same providers and widgets dictionaries are passed for every
                            // archive in the loop.
                            if (!WidgetInstaller.InstallWidget(ContentsPath + "\\widget_def.xml", providers, widgets, this.ProcessHandler))
                            {
                                FMessageBox.Show(WidgetInstaller.LastError);
                            }
                        }
                        else if (File.Exists(ContentsPath + "\\provider_def.xml"))
                        {
                            Invoke(new ProgressResetDelegate(this.ProgressReset), new object[] { files.Length.ToString() + "/" + cfile.ToString() });
                            if (!WidgetInstaller.InstallProvider(ContentsPath + "\\provider_def.xml", providers, this.ProcessHandler))
                            {
                                FMessageBox.Show(WidgetInstaller.LastError);
                            }
                        }
                        else
                        {
                            // An archive holding neither def file is reported and then deleted
                            // like the others.
                            FMessageBox.Show("Error: Could not find widget_def.xml on " + file);
                        }
                    }
                    catch
                    {
                        // Any exception, from reading the zip or from the installer, lands here
                        // and shows only the archive name.
                        FMessageBox.Show("Error reading " + file);
                    }
                    finally
                    {
                        if (z != null)
                        {
                            z.Dispose();
                        }
                        z = null;
                        // The archive is deleted whether its install succeeded, failed or threw.
                        File.Delete(file);
                    }
                    Directory.Delete(AppPath + "\\install\\temp", true);
                }
            }
            return true;
        }
        /// <summary>
        /// Progress callback given to WidgetInstaller; it is called on the worker thread and
        /// marshals each step to the UI thread.
        /// </summary>
        public void ProcessHandler(object sender, EventArgs e)
        {
            Invoke(new ProgressDelegate(this.Progress),null);
        }
        public void ProgressReset(string t)
        {
            LblDone.Text = t;
            ImportProgress.Value = 0;
            Application.DoEvents();

        }
        public void HideLoading()
        {
            LblUnloading.Visible = false;
        }
        public void Progress()
        {
            // One step per call: a widget install makes six calls, matching the bar's Maximum of
            // 6, and a provider install makes two.
            ImportProgress.Value += 1;
            Application.DoEvents();
        }
    }
}
