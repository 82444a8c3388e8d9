/*
 * Runs FEWidgetsToday as a separate mono process in a temporary application folder. It checks the
 * program through the FLASH lines it prints, the files it leaves behind and the processes it ends.
 * TodayRun builds the folder from the copied program files, generated content archives and a main
 * movie shared across runs. It then starts the program, collects its standard output under a lock
 * and polls it, and its Stop and Dispose kill matching processes and delete the folder. XFocus
 * opens its own X connection to move input focus between a window it creates and the program's
 * window, and SetPower writes the power state into the registry. Two tests instead call the entry
 * point or a private handler inside this process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>
    /// FEWidgetsToday as a person starts it: `mono TodayScreen.exe` from a fresh application folder.
    /// Each test sees the program through its output (the Flash stand-in's FLASH lines).
    /// </summary>
    public class TodayTests
    {
        [Fact]
        public void WithoutArgumentsItTellsToRunTheStandaloneProgram()
        {
            Dialogs.Start();
            // The entry point runs on its own thread with an empty argument array, so the test can
            // watch for the dialog while Main is still running. Join then requires Main to return
            // within 10 s.
            Thread main = new Thread(delegate () { typeof(FEWidgetsToday.FEWidgetsTodayForm).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] }); });
            main.Start();
            Assert.True(Dialogs.Shown("To run FEWidgets Lite as a Standalone application run FEWidgets.exe"));
            Assert.True(main.Join(10000));
        }

        [Fact]
        public void EachActivationAppliesTheMarginAndWatcherSettingsOnce()
        {
            Registry.LocalMachine.CreateSubKey(@"Software\FEWidgets").Close();
            using (Surface s = new Surface(SurfaceJobTests.Sets("BatterySaving", "true"), "", "<Providers/>", SurfaceJobTests.Margin, "INIT_APP"))
            {
                Assert.True(SurfaceJobTests.Started(s));
                FEWidgetsToday.FEWidgetsTodayForm form = new FEWidgetsToday.FEWidgetsTodayForm(IntPtr.Zero);
                form.FEWControl = s.Control;
                // c_Initialized is private, so it is found by reflection. It is invoked on the
                // surface form's thread, where the control would raise it.
                MethodInfo applied = typeof(FEWidgetsToday.FEWidgetsTodayForm).GetMethod("c_Initialized", BindingFlags.NonPublic | BindingFlags.Instance);
                // As the control raises Initialized, then Activated twice.
                for (int i = 0; i < 3; i++)
                    s.Form.Invoke((MethodInvoker)delegate { applied.Invoke(form, new object[] { s.Control, EventArgs.Empty }); });
                // This reads the control's private Activated event field. Exactly one
                // invocation-list entry shows that three calls attached the handler only once.
                // With no handler attached, the field would be null and GetInvocationList would
                // throw.
                Delegate activated = (Delegate)typeof(BelteNo.FEWidgetsControl).GetField("Activated", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(s.Control);
                Assert.Single(activated.GetInvocationList());
                form.FEWControl = null;
                form.Dispose();
            }
        }

        [Fact]
        public void FirstRunUnpacksTheContentAndTheSurfaceAppears()
        {
            using (TodayRun run = new TodayRun(""))
            {
                run.Start();
                // With no settings, the first start unpacks widgetsSmall.zip and then removes it.
                // Both l[0] layout files exist afterwards, even though the archive's layouts
                // folder is empty.
                Assert.True(run.Printed("FLASH CallFunction LayoutWidgets("));
                Assert.True(Directory.Exists(Path.Combine(run.AppPath, "widgets")));
                Assert.True(File.Exists(Path.Combine(run.AppPath, "layouts/l[0]0.xml")));
                Assert.True(File.Exists(Path.Combine(run.AppPath, "layouts/l[0]1.xml")));
                Assert.False(File.Exists(Path.Combine(run.AppPath, "widgetsSmall.zip")));
            }
        }

        [Fact]
        public void WaitingPackagesAreImportedBeforeTheSurfaceAppears()
        {
            using (TodayRun run = new TodayRun(""))
            {
                // The package is placed in install before the start. LoadWidgets must therefore
                // already carry NEWS at 200 x 80, and the install folder is left empty.
                run.AddPackage();
                run.Start();
                Assert.True(run.Printed("FLASH CallFunction LoadWidgets("));
                Assert.True(run.Printed("NEWS;200;80;0;0;"));
                Assert.Empty(Directory.GetFiles(Path.Combine(run.AppPath, "install")));
            }
        }

        [Fact]
        public void WithBatterySavingAnotherWindowInFrontSuspendsAndBringingItBackActivates()
        {
            using (TodayRun run = new TodayRun("<Set Name=\"BatterySaving\" Value=\"true\"/><Set Name=\"SuspendTime\" Value=\"500\"/>"))
            using (XFocus x = new XFocus())
            {
                run.Start();
                Assert.True(run.Printed("FLASH CallFunction LayoutWidgets("));
                // The surface is the top window where the system places a new one.
                IntPtr surface = x.WindowAt(100, 100);
                // Focus stays on the surface for a second first. Moving it to Other must then
                // suspend the program within 5 s, shown as Quality low, and returning focus must
                // restore Quality high.
                x.Focus(surface);
                Thread.Sleep(1000);
                x.Focus(x.Other);
                Assert.True(run.Printed("FLASH Quality low", 5000));
                x.Focus(surface);
                Assert.True(run.Printed("FLASH Quality high", 5000));
            }
        }

        [Fact]
        public void PowerOffSuspendsAndPowerOnRaisesPowerOn()
        {
            using (TodayRun run = new TodayRun("<Set Name=\"SuspendOnPowerOff\" Value=\"true\"/><Set Name=\"SuspendTime\" Value=\"500\"/>"))
            {
                try
                {
                    run.Start();
                    Assert.True(run.Printed("FLASH CallFunction LayoutWidgets("));
                    Thread.Sleep(1000);
                    // Power is switched off through the registry after the surface is up. The
                    // suspend shows as Quality low and power-on as Quality high, each within 5 s.
                    TodayRun.SetPower(0);
                    Assert.True(run.Printed("FLASH Quality low", 5000));
                    TodayRun.SetPower(1);
                    Assert.True(run.Printed("FLASH Quality high", 5000));
                    // Power back before the suspend delay ends: the widgets get PowerOn at once.
                    TodayRun.SetPower(0);
                    Thread.Sleep(600);
                    TodayRun.SetPower(1);
                    Assert.True(run.Printed("FLASH CallFunction RaiseEvent(PowerOn\t", 5000));
                }
                finally
                {
                    // The power value lives under LocalMachine and is shared by everything on the
                    // machine. It is therefore restored to on even when an assertion fails.
                    TodayRun.SetPower(1);
                }
            }
        }

        [Fact]
        public void InstallingUnloadsTheTodayItemAndLoadsItAgain()
        {
            using (TodayRun run = new TodayRun(""))
            {
                run.Start();
                Assert.True(run.Printed("FLASH CallFunction LayoutWidgets("));
                // The folder's running program is captured before installing, so the test can
                // check that the installer ended it.
                Process surface = TodayRun.Programs(run.AppPath)[0];
                run.AddPackage();
                // The installer must finish within 30 s, having ended the earlier program, and the
                // reloaded program must print the new NEWS widget.
                Process installer = TodayRun.Mono(run.AppPath, "WInstaller.exe -install");
                try
                {
                    Assert.True(installer.WaitForExit(30000));
                    Assert.True(surface.HasExited);
                    Assert.True(run.Printed("NEWS;200;80;0;0;"));
                }
                finally
                {
                    // A hung installer is killed so it does not outlive the test.
                    if (!installer.HasExited)
                        installer.Kill();
                }
            }
        }
    }

    /// <summary>
    /// A fresh application folder: the program files of the tests' folder and content archives
    /// holding the given settings, an empty widget set, no command providers and no layouts.
    /// </summary>
    public class TodayRun : IDisposable
    {
        /// <summary>
        /// The GUID in N format gives 32 hex digits, so each run gets a folder of its own under the
        /// temp path.
        /// </summary>
        public readonly string AppPath = Path.Combine(Path.GetTempPath(), "today" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Standard output lines arrive on a reader thread while Printed polls from the test
        /// thread, so both lock this list.
        /// </summary>
        readonly List<string> output = new List<string>();
        Process today;

        public TodayRun(string settings)
        {
            Directory.CreateDirectory(AppPath);
            foreach (string f in Directory.GetFiles(Surface.AppPath))
            {
                string name = Path.GetFileName(f);
                // Copies the program's .dll, .exe and .config files, leaving out the xunit and
                // test assemblies.
                if (!name.StartsWith("xunit") && !name.StartsWith("FEWidgets.Tests") && (name.EndsWith(".dll") || name.EndsWith(".exe") || name.EndsWith(".config")))
                    File.Copy(f, Path.Combine(AppPath, name));
            }
            using (ZipFile z = new ZipFile())
            {
                // settings is inserted between the Settings tags as it stands, so it must be empty
                // or well-formed Set elements.
                z.AddEntry("settings.xml", "<Settings>\n" + settings + "\n</Settings>");
                z.AddEntry("widgets.xml", "<Widgets>\n</Widgets>");
                z.AddEntry("cmd_providers.xml", "<Providers/>");
                z.AddDirectoryByName("widgets");
                z.AddDirectoryByName("layouts");
                z.Save(Path.Combine(AppPath, "widgetsSmall.zip"));
            }
            // widgetsBig.zip is a byte-for-byte copy, so both archives hold the same content.
            File.Copy(Path.Combine(AppPath, "widgetsSmall.zip"), Path.Combine(AppPath, "widgetsBig.zip"));
            // The main movie's place is fixed (\Trusted): other runs on this machine share it.
            Directory.CreateDirectory("/Trusted");
            // Every run rewrites this file with the same text. A concurrent run therefore sees the
            // same movie whichever run wrote last.
            File.WriteAllText("/Trusted/fwmainlite.swf", "$_root.FEWidgetsAPI.DownMargin 0\nINIT_APP\n");
        }

        /// <summary>Puts the package of a widget NEWS (200 x 80) into install\.</summary>
        public void AddPackage()
        {
            Directory.CreateDirectory(Path.Combine(AppPath, "install"));
            using (ZipFile z = new ZipFile())
            {
                z.AddEntry("widget_def.xml", "<Widget UniqueID=\"NEWS\" FriendlyName=\"News\" Version=\"1.0\" Icon=\"icon.jpg\" Widget=\"news.swf\" Width=\"200\" Height=\"80\" IconTop=\"0\" IconLeft=\"0\"/>");
                z.AddEntry("icon.jpg", "icon");
                z.AddEntry("news.swf", "INIT_WIDGET");
                z.Save(Path.Combine(AppPath, "install/news.zip"));
            }
        }

        /// <summary>Sets the device's power state from this process, as a person's tool does.</summary>
        public static void SetPower(int on)
        {
            // CreateSubKey opens the key if it already exists. Flush writes the DWORD out so that
            // the program's process can read the new state.
            RegistryKey k = Registry.LocalMachine.CreateSubKey(@"System\State\Power");
            k.SetValue("On", on, RegistryValueKind.DWord);
            k.Flush();
            k.Close();
        }

        public static Process Mono(string folder, string args, DataReceivedEventHandler output = null)
        {
            // Output is redirected only when a handler is given. The handler is attached before
            // BeginOutputReadLine, so no line is delivered before it exists.
            ProcessStartInfo psi = new ProcessStartInfo("mono", args);
            psi.WorkingDirectory = folder;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = output != null;
            // MONO_IOMAP=all lets the program's Windows-style paths, with backslashes and any
            // letter case, resolve on this file system.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process p = Process.Start(psi);
            if (output != null)
            {
                p.OutputDataReceived += output;
                p.BeginOutputReadLine();
            }
            return p;
        }

        public void Start()
        {
            today = Mono(AppPath, "TodayScreen.exe", delegate (object s, DataReceivedEventArgs e)
            {
                lock (output)
                    output.Add(e.Data ?? "");
            });
        }

        public bool Printed(string part, int timeout = 30000)
        {
            // Polls until any collected line contains part, giving up after timeout milliseconds
            // (30 s by default).
            return Wait.Until(delegate
            {
                lock (output)
                    return output.Exists(l => l.Contains(part));
            }, timeout);
        }

        /// <summary>The running FEWidgets.exe and FEWidgetsToday.exe started from folder (any folder for null).</summary>
        public static List<Process> Programs(string folder)
        {
            List<Process> list = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // /proc cmdline separates arguments with NUL, so the trailing \0 matches the
                    // program name at the end of an argument. folder is matched as a substring
                    // anywhere in the command line.
                    string cmd = File.ReadAllText("/proc/" + p.Id + "/cmdline");
                    if ((cmd.Contains("FEWidgets.exe\0") || cmd.Contains("FEWidgetsToday.exe\0")) && (folder == null || cmd.Contains(folder)))
                        list.Add(p);
                }
                catch (IOException)
                {
                }
            }
            return list;
        }

        /// <summary>Ends this folder's FEWidgetsToday; the Today screen stand-in then ends too.</summary>
        public void Stop()
        {
            // Killing the folder's programs should end TodayScreen. It gets 10 s to exit before it
            // is killed too.
            foreach (Process p in Programs(AppPath))
                p.Kill();
            if (today != null && !today.WaitForExit(10000))
                today.Kill();
        }

        public void Dispose()
        {
            Stop();
            // Deleted recursively after Stop, so no process still holds files in the folder.
            Directory.Delete(AppPath, true);
        }
    }

    /// <summary>
    /// Moves the X input focus as a person does: to a window of another program (Other, a window of
    /// this test process made through the X library) or to a window of the program under test.
    /// </summary>
    public class XFocus : IDisposable
    {
        const string X11 = "libX11.so.6";
        [DllImport(X11)] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport(X11)] static extern IntPtr XDefaultRootWindow(IntPtr display);
        [DllImport(X11)] static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, UIntPtr borderColor, UIntPtr background);
        [DllImport(X11)] static extern int XMapRaised(IntPtr display, IntPtr window);
        [DllImport(X11)] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
        [DllImport(X11)] static extern bool XTranslateCoordinates(IntPtr display, IntPtr src, IntPtr dest, int x, int y, out int destX, out int destY, out IntPtr child);
        [DllImport(X11)] static extern int XSync(IntPtr display, bool discard);
        [DllImport(X11)] static extern int XDestroyWindow(IntPtr display, IntPtr window);
        [DllImport(X11)] static extern int XCloseDisplay(IntPtr display);

        readonly IntPtr display;
        readonly IntPtr root;
        public readonly IntPtr Other;

        public XFocus()
        {
            // A zero name makes XOpenDisplay use the DISPLAY environment variable.
            display = XOpenDisplay(IntPtr.Zero);
            root = XDefaultRootWindow(display);
            // A 40 x 40 window at x 500 on the root is mapped and raised. XSync makes sure it
            // exists before any focus is moved to it.
            Other = XCreateSimpleWindow(display, root, 500, 0, 40, 40, 0, UIntPtr.Zero, UIntPtr.Zero);
            XMapRaised(display, Other);
            XSync(display, false);
        }

        /// <summary>The top window at a point of the screen.</summary>
        public IntPtr WindowAt(int x, int y)
        {
            int dx, dy;
            IntPtr child;
            // Translating a point from root to root sets child to the root's child window that
            // contains the point, or zero if none does.
            XTranslateCoordinates(display, root, root, x, y, out dx, out dy, out child);
            return child;
        }

        public void Focus(IntPtr window)
        {
            XSetInputFocus(display, window, 2, IntPtr.Zero);
            // XSync waits until the server has handled the focus request, so the program can react
            // before the test checks its output.
            XSync(display, false);
        }

        public void Dispose()
        {
            // The window is destroyed before the connection it was made on is closed.
            XDestroyWindow(display, Other);
            XCloseDisplay(display);
        }
    }
}
