using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using HostingLibrary;

namespace FEWidgets.Tests
{
    /// <summary>
    /// Finds the program's open forms from the test thread: answers its message boxes (FMessageBox
    /// forms) and records their text, and hands other dialogs to the test.
    /// </summary>
    public static class Dialogs
    {
        public static readonly List<string> Messages = new List<string>();
        public static DialogResult Answer = DialogResult.OK;
        static Thread watcher;

        public static void Start()
        {
            lock (Messages)
            {
                if (watcher != null)
                    return;
                watcher = new Thread(Watch);
                watcher.IsBackground = true;
                watcher.Start();
            }
        }

        static void Watch()
        {
            while (true)
            {
                Thread.Sleep(50);
                Form box = Find("FMessageBox");
                if (box == null || !box.Visible)
                    continue;
                string text = box.Controls["Message"].Text;
                try
                {
                    box.Invoke(new MethodInvoker(delegate { box.DialogResult = Answer; }));
                }
                catch (Exception)
                {
                    continue;
                }
                lock (Messages)
                {
                    Messages.Add(text);
                }
            }
        }

        public static Form Find(string name)
        {
            try
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Name == name && f.IsHandleCreated && !f.IsDisposed)
                        return f;
            }
            catch (InvalidOperationException)
            {
            }
            return null;
        }

        /// <summary>Waits for a shown form of that name; null after the timeout.</summary>
        public static Form WaitForForm(string name, int timeout = 10000)
        {
            Form f = null;
            Wait.Until(delegate { f = Find(name); return f != null && f.Visible; }, timeout);
            return f;
        }

        /// <summary>True once a message box whose text contains part has been answered.</summary>
        public static bool Shown(string part, int timeout = 10000)
        {
            Start();
            return Wait.Until(delegate
            {
                lock (Messages)
                    return Messages.Exists(m => m.Contains(part));
            }, timeout);
        }
    }

    public static class Wait
    {
        public static bool Until(Func<bool> condition, int timeout = 10000)
        {
            int start = Environment.TickCount;
            while (!condition())
            {
                if (Environment.TickCount - start > timeout)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }

    /// <summary>
    /// The widget surface as FEWidgets.exe joins it (FEWidgetsForm hosting FEWidgetsControl), run
    /// on a UI thread of its own. Its application folder is the tests' own folder (the folder of
    /// BelteNo.dll, as for the standalone program); the surface's files there are written anew for
    /// each surface. The movie it loads first plays the given lines.
    /// </summary>
    public class Surface : IDisposable
    {
        public static readonly string AppPath = Path.GetDirectoryName(typeof(FEWidgetsControl).Assembly.Location);
        public const string Providers = "<Providers>\n<Provider Type=\"FECommandProvider.FECommandProvider\" Assembly=\"FECommandProvider.dll\"/>\n</Providers>";

        public FEWidgetsForm Form;
        public FEWidgetsControl Control;
        public FlashPlayer Flash;
        Thread ui;

        /// <summary>
        /// settings are the Set elements of settings.xml; with UseFlash7 the movie is
        /// fwmainfp7.swf in the application folder, else \Trusted\fwmainlite.swf.
        /// </summary>
        public Surface(string settings, string widgets, string providers, params string[] movie)
            : this(new string[0], settings, widgets, providers, movie)
        {
        }

        /// <summary>
        /// layouts are pairs: a layout's name ("l[0]1") and the elements of its file, written into
        /// layouts\ before the surface starts.
        /// </summary>
        public Surface(string[] layouts, string settings, string widgets, string providers, params string[] movie)
        {
            Dialogs.Start();
            foreach (string f in new string[] { "settings.xml", "widgets.xml", "cmd_providers.xml" })
                File.Delete(Path.Combine(AppPath, f));
            if (Directory.Exists(Path.Combine(AppPath, "layouts")))
                Directory.Delete(Path.Combine(AppPath, "layouts"), true);
            Directory.CreateDirectory(Path.Combine(AppPath, "layouts"));
            for (int i = 0; i + 1 < layouts.Length; i += 2)
                File.WriteAllText(Path.Combine(AppPath, "layouts/" + layouts[i] + ".xml"), "<Layout>" + layouts[i + 1] + "</Layout>");
            File.WriteAllText(Path.Combine(AppPath, "settings.xml"), "<Settings>\n" + settings + "\n</Settings>");
            File.WriteAllText(Path.Combine(AppPath, "widgets.xml"), "<Widgets>\n" + widgets + "\n</Widgets>");
            File.WriteAllText(Path.Combine(AppPath, "cmd_providers.xml"), providers);
            string moviePath = settings.Contains("\"UseFlash7\" Value=\"true\"") ? Path.Combine(AppPath, "fwmainfp7.swf") : "/Trusted/fwmainlite.swf";
            Directory.CreateDirectory(Path.GetDirectoryName(moviePath));
            File.WriteAllLines(moviePath, movie);

            ManualResetEvent created = new ManualResetEvent(false);
            ui = new Thread(delegate ()
            {
                Form = new FEWidgetsForm();
                // Apart from the dialogs the surface opens on its command thread: Mono's X11 driver
                // keeps one caret for all threads, and a repaint of the surface while a closing
                // dialog's thread takes its caret down can crash the process.
                Form.StartPosition = FormStartPosition.Manual;
                Form.Location = new System.Drawing.Point(800, 0);
                Control = Form.FEWControl;
                Flash = (FlashPlayer)Control.FlashControl;
                created.Set();
                Application.Run(Form);
            });
            ui.Start();
            created.WaitOne();
        }

        /// <summary>Plays more movie lines, as the movie sends them.</summary>
        public void Play(params string[] lines)
        {
            string file = Path.Combine(Path.GetTempPath(), "movie" + Guid.NewGuid().ToString("N") + ".swf");
            File.WriteAllLines(file, lines);
            Flash.Invoke(new MethodInvoker(delegate { Flash.LoadMovie("file://" + file); }));
        }

        /// <summary>
        /// Runs a step on a dialog's thread, then takes the focus off its text field as a tap
        /// elsewhere does, while the surface's thread waits: Mono's X11 driver keeps one caret for
        /// all threads, and a repaint of the surface while a dialog takes its caret down can crash
        /// the process.
        /// </summary>
        public void OnDialog(Form dialog, MethodInvoker step)
        {
            Form.Invoke(new MethodInvoker(delegate
            {
                dialog.Invoke(new MethodInvoker(delegate
                {
                    step();
                    Button elsewhere = new Button();
                    dialog.Controls.Add(elsewhere);
                    elsewhere.Focus();
                }));
            }));
        }

        public List<string> Calls
        {
            get
            {
                lock (Flash.Calls)
                    return new List<string>(Flash.Calls);
            }
        }

        /// <summary>True once the player was called with exactly this call.</summary>
        public bool Called(string call, int timeout = 10000)
        {
            return Wait.Until(delegate { return Calls.Contains(call); }, timeout);
        }

        /// <summary>
        /// Closes the window, as a user does. FEWidgets.exe then ends, taking its thread pool with
        /// it; the tests go on in this process, so the pool is set up again as a new process has it.
        /// </summary>
        public void Dispose()
        {
            if (!Form.IsDisposed)
                Form.Invoke(new MethodInvoker(Form.Close));
            ui.Join(10000);
            Type pool = typeof(FEThreadPool);
            WorkProcess work = new WorkProcess();
            pool.GetField("WorkProcess", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, work);
            pool.GetField("DoWorkCallback", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new WaitCallback(work.DoWork));
            FEThreadPool.EndSignal = new AutoResetEvent(false);
            FEThreadPool.Pending = 0;
        }
    }
}
