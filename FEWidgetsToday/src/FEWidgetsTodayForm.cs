/*
 * Hosts the widget surface inside a native today-screen window on Windows CE. On load the form
 * subclasses its own window through WindowHook and, when a native host handle is known, sends that
 * host message 1234 carrying the form's handle; the hook answers the first 1234 message it
 * receives by raising Attached. Attached either starts a background import of zip packages waiting
 * in the install folder or creates the FEWidgetsControl at once; after an import, Finished creates
 * the control on the UI thread. Activation changes reported by the hook then resume or suspend
 * that control, and c_Initialized applies the registry and battery-saving settings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using BelteNo;
using BelteNo.Config;
using System.IO;
using System.Threading;
using Ionic.Zip;
using Microsoft.Win32;

namespace FEWidgetsToday
{
    /// <summary>
    /// Represents the form that will receive the "today" message and call all the methods to initialize the app
    /// </summary>
    public class FEWidgetsTodayForm : Form
    {
        /// <summary>
        /// Created in OnLoad; Program sets it to null after the form has been disposed.
        /// </summary>
        public WindowHook hook;
        /// <summary>
        /// Native host window handle read by Program from the registry; zero means OnLoad notifies
        /// no host.
        /// </summary>
        private IntPtr hWndNative = IntPtr.Zero;
        /// <summary>
        /// Null until Attached or Finished creates the control, which is why the activation
        /// handlers test it before use.
        /// </summary>
        public BelteNo.FEWidgetsControl FEWControl;
        /// <summary>
        /// Shared with WindowHook, which initializes it on the first 1234 message and sets it to
        /// null when the window is destroyed; c_Initialized switches it on or off from the
        /// BatterySaving setting.
        /// </summary>
        public WindowWatcher watcher = new WindowWatcher();
        /// <summary>
        /// This and the two labels below exist only between DoThreading and Finished.
        /// </summary>
        private ProgressBar ImportProgress;
        private Label label1;
        private Label LblDone;
        /// <summary>
        /// Constructor
        /// </summary>
        public FEWidgetsTodayForm(IntPtr hWndNative)
        {
            this.hWndNative = hWndNative;
        }

        /// <summary>
        /// Runs DoImport; Finished calls Abort on it once the import has handed control back to the
        /// UI thread.
        /// </summary>
        private Thread workerThread;

        /// <summary>
        /// Turns the watcher off and disposes the widget control before the base form, setting the
        /// field to null so later activation handlers skip it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (watcher != null)
            {
                watcher.Enabled = false;
            }

            if (FEWControl != null)
            {
                FEWControl.Dispose();
                FEWControl = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Event handler for the Load event of the form.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
        {
            this.FormBorderStyle = FormBorderStyle.None;
            // WindowHook's constructor replaces the window procedure of this.Handle, and its
            // events are wired here before the host is given that handle below.
            this.hook = new WindowHook(this);
            this.hook.Attached += new EventHandler(hook_Attached);
            this.hook.Activated += new EventHandler(hook_Activated);
            this.hook.DeActivated += new EventHandler(hook_DeActivated);
            if (hWndNative != IntPtr.Zero)
            {
                Microsoft.WindowsCE.Forms.Message m = new Microsoft.WindowsCE.Forms.Message();
                m.HWnd = hWndNative;
                // The same message number WindowHook treats as the attach signal; LParam hands
                // this form's window handle to the host.
                m.Msg = 1234;
                m.LParam = this.Handle;
                m.WParam = IntPtr.Zero;
                MessageWindow.SendMessage(ref m);
            }
            base.OnLoad(e);
        }

        /// <summary>
        /// Event to be called when the app gets attached to the today screen
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void hook_Attached(object sender, EventArgs e)
        {
            string AppPath=ConfigProvider.AppPath;
            // Any zip in the install folder sends the form down the import path first, and the
            // widget control is then created by Finished instead of here.
            if (Directory.Exists(AppPath + "\\install") && Directory.GetFiles(AppPath + "\\install", "*.zip").Length > 0)
            {
                DoThreading();
                return;
            }

            // With no pending packages the control is created at once and fills the form; its
            // Initialized event finishes setup in c_Initialized.
            FEWidgetsControl c = new FEWidgetsControl();
            this.FEWControl = c;
            FEWControl.Dock = DockStyle.Fill;
            c.Initialized += new EventHandler(c_Initialized);
            Controls.Add(c);
        }

        /// <summary>
        /// Raised by the hook when the foreground moves to another process.
        /// </summary>
        void hook_DeActivated(object sender, EventArgs e)
        {
            if (FEWControl != null)
            {
                FEWControl.Suspend();
            }
        }

        /// <summary>
        /// Raised by the hook when the foreground returns to this process.
        /// </summary>
        void hook_Activated(object sender, EventArgs e)
        {
            if (FEWControl != null)
            {
                FEWControl.Activate();
            }
        }

        /// <summary>
        /// Reads TodayHeight, then decides whether the watcher runs from the BatterySaving setting;
        /// only when it runs is this handler also tied to Activated.
        /// </summary>
        void c_Initialized(object sender, EventArgs e)
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\FEWidgets");
            object o = rk.GetValue("TodayHeight");
            rk.Close();
            // A missing TodayHeight value or a value of 0 both give a button margin of the system
            // menu height plus 5 pixels.
            if (o == null || (int)o == 0)
            {
                ((FEWidgetsControl)sender).ButtonMargin = BelteNo.WindowWatcher.SystemMenuHeight + 5;
            }

            // ToLower makes the test case-insensitive, so "True" and "TRUE" both enable the
            // watcher; any other value, including an empty one, disables it and returns.
            if (BelteNo.Config.MainConfigProvider.GetConfig("BatterySaving").ToLower() != "true")
            {
                watcher.Enabled = false;
                return;
            }
            watcher.Enabled = true;
            // Subscribes the same handler to Activated, so the margin and watcher settings are
            // applied again each time the control activates; removed first, so it runs once.
            FEWControl.Activated -= new EventHandler(c_Initialized);
            FEWControl.Activated += new EventHandler(c_Initialized);

        }

        /// <summary>
        /// Stop WinCE default background painting
        /// </summary>
        /// <param name="e"></param>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // FEWidgetsTodayForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(240, 294);
            this.Name = "FEWidgetsTodayForm";
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Used with Invoke so that DoImport's worker thread runs every UI update on the form's
        /// thread.
        /// </summary>
        private delegate void FinishedDelegate();
        private delegate void ProgressDelegate();
        private delegate void ProgressResetDelegate(string t);

        /// <summary>
        /// Runs on the worker thread. It loads the current provider and widget tables and stops if
        /// either is null. Each zip is extracted into a fresh temp folder after all its entry names
        /// pass IsEntryInsideFolder, then installed as a widget when widget_def.xml is present, or
        /// otherwise as a provider when provider_def.xml is present.
        /// </summary>
        private void DoImport()
        {
            Dictionary<string, PInfo> providers = WidgetInstaller.GetProviders();
            if (providers == null) { return; }

            Dictionary<string, WInfo> widgets = WidgetInstaller.GetWidgets();
            if (widgets == null) { return; }

            string[] files=Directory.GetFiles(ConfigProvider.AppPath + "\\install", "*.zip");
            if (!Directory.Exists(ConfigProvider.AppPath + "\\install"))
            {
                Directory.CreateDirectory(ConfigProvider.AppPath + "\\install");
            }
            if (!Directory.Exists(ConfigProvider.AppPath + "\\installed"))
            {
                Directory.CreateDirectory(ConfigProvider.AppPath + "\\installed");
            }
            if (files != null && files.Length > 0)
            {
                // One-based number of the package being processed, shown in the progress label.
                int cfile = 0;
                foreach (string file in files)
                {
                    ZipFile z = null;
                    cfile++;
                    // The temp folder is removed and recreated for each package, so files left by
                    // the previous package cannot be mistaken for this one's definition file.
                    string TempPath = ConfigProvider.AppPath + "\\install\\temp";
                    if (Directory.Exists(TempPath))
                    {
                        Directory.Delete(TempPath, true);
                    }
                    Directory.CreateDirectory(ConfigProvider.AppPath + "\\install\\temp");
                    try
                    {
                        z = ZipFile.Read(file);
                        foreach (ZipEntry entry in z)
                        {
                            // Every entry is checked before extraction begins; one rejected name
                            // throws, the catch reports the file, and nothing from that archive is
                            // extracted.
                            if (!IsEntryInsideFolder(entry.FileName))
                            {
                                throw new IOException("Invalid entry name " + entry.FileName);
                            }
                        }
                        // OverwriteSilently overwrites files left in the temp folder.
                        z.ExtractAll(TempPath, ExtractExistingFileAction.OverwriteSilently);
                        if (File.Exists(TempPath + "\\widget_def.xml"))
                        {
                            // The label shows the current index before the total, so the second of
                            // three packages reads "2/3".
                            Invoke(new ProgressResetDelegate(ProgressReset), cfile + "/" + files.Length);
                            // ProcessHandler is the progress callback; each time the installer
                            // raises it, the bar advances one step.
                            if (!WidgetInstaller.InstallWidget(TempPath + "\\widget_def.xml", providers, widgets, new EventHandler(ProcessHandler)))
                            {
                                FMessageBox.Show(WidgetInstaller.LastError);
                            }

                        }
                        else if (File.Exists(TempPath + "\\provider_def.xml"))
                        {
                            Invoke(new ProgressResetDelegate(ProgressReset), cfile + "/" + files.Length);
                            if (!WidgetInstaller.InstallProvider(TempPath + "\\provider_def.xml", providers, new EventHandler(ProcessHandler)))
                            {
                                FMessageBox.Show(WidgetInstaller.LastError);
                            }
                        }
                        else
                        {
                            FMessageBox.Show("Error: Could not find widget_def.xml on " + file);
                        }
                    }
                    catch
                    {
                        FMessageBox.Show("Error reading " + file);
                    }
                    finally
                    {
                        if (z != null)
                        {
                            z.Dispose();
                        }
                        z = null;
                        // The zip is deleted in finally whether the install succeeded or not, so a
                        // package that fails is not tried again on the next attach.
                        File.Delete(file);
                    }
                    Directory.Delete(ConfigProvider.AppPath + "\\install\\temp", true);
                }

            }
            try
            {
                // Finished runs on the UI thread and calls Abort on this thread; the loop holds
                // the thread here until the resulting ThreadAbortException is caught below.
                Invoke(new FinishedDelegate(Finished));
                while (true)
                {
                }
            }
            catch (ThreadAbortException)
            {

            }
        }

        /// <summary>
        /// Rejects names that are null, start with a slash or backslash, contain a colon, or have a
        /// segment that trims to "..". For example, "img/a.png" passes, while "../x.xml", "sub/
        /// ../x" and "C:x" fail.
        /// </summary>
        private static bool IsEntryInsideFolder(string name)
        {
            if (name == null)
            {
                return false;
            }
            if (name.StartsWith("/") || name.StartsWith("\\") || name.IndexOf(':') >= 0)
            {
                return false;
            }
            // Splitting on both separators catches "a\..\b" the same way as "a/../b".
            foreach (string segment in name.Split('/', '\\'))
            {
                if (segment.Trim() == "..")
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Called by the installer on the worker thread; Invoke runs Progress on the UI thread.
        /// </summary>
        public void ProcessHandler(object sender, EventArgs e)
        {
            Invoke(new ProgressDelegate(Progress));
        }
        /// <summary>
        /// Runs on the UI thread from the Attached handler. It adds the label and progress
        /// controls, then starts DoImport on a new thread.
        /// </summary>
        public void DoThreading()
        {
            this.ImportProgress = new ProgressBar();
            this.label1 = new Label();
            this.LblDone = new Label();
            // 
            // ImportProgress
            // 
            this.ImportProgress.Location = new System.Drawing.Point(42, 112);
            // Progress adds one per installer callback, and ProgressReset sets the bar back to 0
            // for each package.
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

            this.Controls.Add(this.LblDone);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ImportProgress);
            ThreadStart t = new ThreadStart(DoImport);
            workerThread = new Thread(t);
            // As a background thread, it does not keep the process alive once the UI thread has
            // finished.
            workerThread.IsBackground = true;
            workerThread.Start();
        }

        /// <summary>
        /// Called through Invoke at the start of each package with text such as "1/3". DoEvents
        /// lets the label and bar repaint while the worker waits.
        /// </summary>
        public void ProgressReset(string t)
        {
            LblDone.Text = t;
            ImportProgress.Value = 0;
            Application.DoEvents();
        }

        /// <summary>
        /// Runs on the UI thread through Invoke from DoImport. It aborts the worker, removes the
        /// three import controls if DoThreading created them, and then builds the widget control
        /// the same way hook_Attached does.
        /// </summary>
        public void Finished()
        {
            workerThread.Abort();
            workerThread = null;
            if (this.ImportProgress != null)
            {
                this.Controls.Remove(this.ImportProgress);
                this.ImportProgress.Dispose();
                this.ImportProgress = null;

                this.Controls.Remove(this.LblDone);
                this.LblDone.Dispose();
                this.LblDone = null;

                this.Controls.Remove(this.label1);
                this.label1.Dispose();
                this.label1 = null;
            }
            FEWidgetsControl c = new FEWidgetsControl();
            this.FEWControl = c;
            FEWControl.Dock = DockStyle.Fill;
            c.Initialized += new EventHandler(c_Initialized);
            Controls.Add(c);
        }

        public void Progress()
        {
            // Each installer callback adds one step to the bar.
            ImportProgress.Value += 1;
            Application.DoEvents();
        }
    }
}
