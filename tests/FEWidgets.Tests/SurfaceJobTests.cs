/*
 * Tests each job of the widget surface by playing movie lines, then checks the player calls the
 * surface recorded, the stored settings, the layout files and what a provider was handed. Recorder
 * is a command provider loaded from a provider list. It logs Initialize, ECHO commands and widget
 * drop, move and close events into a shared static list, and keeps the container so tests can call
 * back into the surface. SurfaceJobTests also holds helpers used by other test classes: Sets,
 * Widget, Started, LayoutFile and Setting. Results made on other threads are awaited with
 * Wait.Until rather than checked at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using BelteNo.Config;
using BelteNo.Plugins.Interfaces;
using Microsoft.Win32;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>
    /// A command provider as cmd_providers.xml names one: it registers ECHO (the variable named in
    /// the arguments gets "echo") and lists what the surface hands it.
    /// </summary>
    public class Recorder : ICommandProvider
    {
        /// <summary>
        /// A provider list naming this type and its assembly, passed where a test wants Recorder
        /// loaded.
        /// </summary>
        public const string List = "<Providers><Provider Type=\"FEWidgets.Tests.Recorder\" Assembly=\"FEWidgets.Tests.dll\"/></Providers>";
        /// <summary>
        /// Static, so every Recorder instance and every test share it. Each new Recorder clears it,
        /// and all access goes through a lock on the list.
        /// </summary>
        public static readonly List<string> Seen = new List<string>();
        /// <summary>
        /// The last non-null container handed over; tests use it to call the surface as a provider
        /// would.
        /// </summary>
        public static ICommandsContainer Host;

        public Recorder()
        {
            lock (Seen)
                Seen.Clear();
        }

        public ICommandsContainer Container
        {
            set
            {
                // A null container is ignored, so Host keeps the previous one.
                if (value == null)
                    return;
                Host = value;
                value.WidgetDropped += delegate (object s, WidgetEventArgs e) { Add("Dropped", e); };
                value.WidgetMoved += delegate (object s, WidgetEventArgs e) { Add("Moved", e); };
                value.WidgetClosed += delegate (object s, WidgetEventArgs e) { Add("Closed", e); };
            }
        }

        public string[] Commands { get { return new string[] { "ECHO" }; } }

        /// <summary>
        /// The arguments are taken as a variable name. For example, "ECHO _root.e" logs "ECHO
        /// _root.e" and sets _root.e to "echo".
        /// </summary>
        public void DoCommand(string cmd, string arguments)
        {
            Add(cmd + " " + arguments);
            Host.SetVariable(arguments, "echo");
        }

        public void Initialize() { Add("Initialize"); }

        public void Dispose() { }

        static void Add(string what, WidgetEventArgs e)
        {
            // Coordinates use the invariant culture, so a drop at 1.5, 2 logs "Dropped NOTE 1.5 2"
            // whatever the locale.
            Add(what + " " + e.Name + " " + e.X.ToString(CultureInfo.InvariantCulture) + " " + e.Y.ToString(CultureInfo.InvariantCulture));
        }

        static void Add(string s)
        {
            lock (Seen)
                Seen.Add(s);
        }

        public static bool Saw(string s)
        {
            // Polls until the entry shows up or Wait.Until gives up, taking the lock on each
            // check.
            return Wait.Until(delegate { lock (Seen) return Seen.Contains(s); });
        }
    }

    /// <summary>One test per job of the widget surface, as FEWidgets.exe joins it.</summary>
    public class SurfaceJobTests
    {
        public const string Margin = "$_root.FEWidgetsAPI.DownMargin 0";
        /// <summary>
        /// The full player's movie, fwmainfp7.swf in the tests' own folder; the suspend and power
        /// tests need the lite one, \Trusted\fwmainlite.swf, which other programs' tests also write.
        /// </summary>
        public const string Fp7 = "<Set Name=\"UseFlash7\" Value=\"true\"/>";
        /// <summary>
        /// The expected LoadWidgets argument "c.png;c.swf;CLOCK;100;50;1;2;;;;" gives these
        /// attributes in this order.
        /// </summary>
        public const string Clock = "<Widget Icon=\"c.png\" Widget=\"c.swf\" UniqueID=\"CLOCK\" Width=\"100\" Height=\"50\" IconTop=\"1\" IconLeft=\"2\"/>";

        /// <summary>Set elements of settings.xml from name, value pairs.</summary>
        public static string Sets(params string[] nv)
        {
            // Arguments are name, value pairs. For example, Sets("Quality", "medium") gives <Set
            // Name="Quality" Value="medium"/>.
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < nv.Length; i += 2)
                b.Append("<Set Name=\"" + nv[i] + "\" Value=\"" + nv[i + 1] + "\"/>");
            return b.ToString();
        }

        public static string Widget(string id, string x, string y)
        {
            // Layout entries use the widget id plus "W". For example, Widget("CLOCK", "10", "20")
            // names CLOCKW at 10, 20.
            return "<WidgetLayout Name=\"" + id + "W\" X=\"" + x + "\" Y=\"" + y + "\"/>";
        }

        public static bool Started(Surface s)
        {
            return Wait.Until(delegate { return s.Control.State == ControlState.Activated; });
        }

        /// <summary>A layout file's Layout element once it is there whole, else null.</summary>
        public static string LayoutFile(string name)
        {
            try
            {
                // IOException also covers a missing file or folder, so those give null too.
                string text = File.ReadAllText(Path.Combine(Surface.AppPath, "layouts/" + name + ".xml"));
                // A file that does not yet end in </Layout> is taken as half written and gives
                // null, so Wait.Until tries again. Anything before <Layout, such as an XML
                // declaration, is cut off.
                return text.EndsWith("</Layout>") ? text.Substring(text.IndexOf("<Layout")) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        public static string Setting(string name)
        {
            try
            {
                // Any failure while reading gives null, so a test can wait for a setting that is
                // not stored yet.
                return MainConfigProvider.GetConfig(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        [Fact]
        public void InitAppLoadsProvidersSettingsWidgetsAndLayout()
        {
            // The movie's margin 3 plus BarButtonMarginIncrease 4 explains the expected DownMargin
            // of 7. BasePath ends in a backslash.
            using (Surface s = new Surface(new[] { "l[0]1", Widget("CLOCK", "10", "20") },
                Fp7 + Sets("Quality", "medium", "WidgetsLocked", "true", "BarButtonMarginIncrease", "4"), Clock, Recorder.List,
                "$_root.FEWidgetsAPI.DownMargin 3", "INIT_APP"))
            {
                Assert.True(s.Called("CallFunction ScaleButton()"));
                foreach (string call in new[] { "SetVariable _level0.BasePath = " + Surface.AppPath + "\\", "Quality medium",
                    "SetVariable _level0.FEWidgetsAPI.WidgetsLocked = true", "CallFunction LoadWidgets(c.png;c.swf;CLOCK;100;50;1;2;;;;)",
                    "SetVariable _level0.BarHideStatus = V", "CallFunction LayoutWidgets(;0;CLOCKW;10;20;LOCKW;70;10)",
                    "SetVariable _root.FEWidgetsAPI.DownMargin = 7" })
                    Assert.Contains(call, s.Calls);
                Assert.True(Recorder.Saw("Initialize"));
                Assert.True(Started(s));
            }
        }

        [Fact]
        public void HapticCommandRunsTheVibratorForHapticTimeout()
        {
            StringWriter text = new StringWriter();
            // A synchronized writer, because the vibrator lines are printed from other threads.
            // The lambda reads the text under a lock on that writer.
            TextWriter output = TextWriter.Synchronized(text), old = Console.Out;
            Func<string, bool> printed = delegate (string line) { lock (output) return text.ToString().Contains(line); };
            Console.SetOut(output);
            try
            {
                using (Surface s = new Surface(Fp7 + Sets("HapticTimeout", "300"), "", "<Providers/>", Margin, "INIT_APP", "@PRESS a"))
                {
                    Assert.True(Wait.Until(() => printed("LED 0 (vibrator): on")));
                    int on = Environment.TickCount;
                    Assert.True(Wait.Until(() => printed("LED 0 (vibrator): off")));
                    // HapticTimeout is 300 ms. The range leaves room for polling delays on either
                    // side.
                    Assert.InRange(Environment.TickCount - on, 200, 5000);
                }
            }
            finally
            {
                // Console.Out is restored even after a failed assertion, so later tests print
                // normally.
                Console.SetOut(old);
            }
        }

        [Fact]
        public void BarStatusAndWidgetsLockAreStoredInSettings()
        {
            // The test expects BAR_STATUS V to store BarHideStatus true and WIDGETS_LOCK T to
            // store WidgetsLocked true.
            using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "INIT_APP", "BAR_STATUS V", "WIDGETS_LOCK T"))
            {
                Assert.True(Wait.Until(() => Setting("WidgetsLocked") == "true"));
                Assert.Equal("true", Setting("BarHideStatus"));
            }
        }

        [Fact]
        public void WidgetChangesAreSavedTwentySecondsLaterAndRaisedToProviders()
        {
            using (Surface s = new Surface(Fp7, "", Recorder.List, Margin, "INIT_APP",
                "WDROP CLOCKW,10,20", "WMOVED CLOCKW,30,40", "WDROP NOTEW,5,6", "WREMOVE NOTEW", "BGCHANGED bg.jpg"))
            {
                // Timing starts once the last event is seen. The layout file is then expected 15
                // to 30 seconds later.
                Assert.True(Recorder.Saw("Closed NOTE 0 0"));
                int changed = Environment.TickCount;
                Assert.True(Wait.Until(() => LayoutFile("l[0]1") != null, 30000));
                Assert.InRange(Environment.TickCount - changed, 15000, 30000);
                // Only the latest position of CLOCKW is kept, the removed NOTEW is gone, and the
                // background from BGCHANGED is saved.
                Assert.Equal("<Layout><WidgetLayout Name=\"CLOCKW\" X=\"30\" Y=\"40\" /><Background FileName=\"bg.jpg\" /></Layout>", LayoutFile("l[0]1"));
                // Providers get widget ids without the trailing W, and a close carries 0, 0.
                Assert.Equal(new[] { "Initialize", "Dropped CLOCK 10 20", "Moved CLOCK 30 40", "Dropped NOTE 5 6", "Closed NOTE 0 0" }, Recorder.Seen);
            }
        }

        [Fact]
        public void SwitchLayoutsSetSavesBothAndAppliesTheOtherSet()
        {
            // Set 0 holds KLAYOUT and CLOCK, and set 1 holds NOTE. After switching to set 1, the
            // expected layout lists NOTEW and then KLAYOUTW, so KLAYOUT is carried over into the
            // new set.
            using (Surface s = new Surface(new[] { "l[0]1", Widget("KLAYOUT", "5", "6") + Widget("CLOCK", "1", "1"), "l[1]1", Widget("NOTE", "7", "8") },
                Fp7, "", "<Providers/>", Margin, "INIT_APP", "SWITCH_LAYOUTS_SET 1"))
            {
                Assert.True(s.Called("CallFunction RaiseEvent(LayoutChanged\t1)"));
                Assert.Contains("CallFunction LayoutWidgets(;1;NOTEW;7;8;KLAYOUTW;5;6)", s.Calls);
                Assert.Equal("l[1]", Setting("CurrentLayout"));
                // Switching also writes the other orientation's file for the old set, here with
                // only an empty background.
                Assert.Equal("<Layout><Background FileName=\"\" /></Layout>", LayoutFile("l[0]0"));
                s.Play("SWITCH_LAYOUTS_SET 0,x");
                // The first LayoutWidgets for set 0 came from INIT_APP, so switching back with
                // "0,x" is expected to make it a second one.
                Assert.True(Wait.Until(() => s.Calls.Count(c => c == "CallFunction LayoutWidgets(;0;KLAYOUTW;5;6;CLOCKW;1;1)") == 2));
                Assert.Equal("<Layout><WidgetLayout Name=\"NOTEW\" X=\"7\" Y=\"8\" /><WidgetLayout Name=\"KLAYOUTW\" X=\"5\" Y=\"6\" />"
                    + "<Background FileName=\"\" /></Layout>", LayoutFile("l[1]1"));
            }
        }

        [Fact]
        public void LaunchStartsTheProgram()
        {
            // A unique temporary folder keeps parallel or repeated runs apart.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fewlaunch" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(dir + "/run.sh", "#!/bin/sh\ntouch " + dir + "/ran\n");
            // The script must be executable before LAUNCH can start it.
            System.Diagnostics.Process.Start("chmod", "+x " + dir + "/run.sh").WaitForExit();
            try
            {
                // The path is passed with backslashes, as the surface's commands take it. Running
                // the script creates the marker file "ran".
                using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "INIT_APP", "LAUNCH " + dir.Replace('/', '\\') + "\\run.sh"))
                    Assert.True(Wait.Until(() => File.Exists(dir + "/ran")));
                // No parameters at all start it the same way.
                File.Delete(dir + "/ran");
                ProcessStarter.Execute(dir.Replace('/', '\\') + "\\run.sh", null);
                Assert.True(Wait.Until(() => File.Exists(dir + "/ran")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void FileListAndDirListGiveTheFolderEntries()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fewlist" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (string f in new[] { "a.txt", "b.png", "c.doc" })
                File.WriteAllText(Path.Combine(dir, f), "");
            Directory.CreateDirectory(dir + "/sub");
            try
            {
                // FILELIST takes folder, variable and patterns separated by |; DIRLIST takes
                // folder and variable. The expected answers are full paths joined by commas, with
                // c.doc filtered out.
                using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "INIT_APP",
                    "FILELIST " + dir + ",_root.f,*.txt|*.png", "DIRLIST " + dir + ",_root.d"))
                {
                    Assert.True(s.Called("SetVariable _root.d = " + dir + "/sub"));
                    Assert.Contains("SetVariable _root.f = " + dir + "/a.txt," + dir + "/b.png", s.Calls);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RegistryCommandsReadAndWriteValuesInTheirKinds()
        {
            const string key = @"HKCU\Software\FEWidgetsSurfaceTests";
            // The values are created with their kinds first, so the writes can be checked to keep
            // the string, DWord and binary kinds.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\FEWidgetsSurfaceTests"))
            {
                k.SetValue("S", "");
                k.SetValue("D", 0, RegistryValueKind.DWord);
                k.SetValue("B", new byte[1], RegistryValueKind.Binary);
            }
            try
            {
                // _root.d is set to 42 before INIT_APP. WRITE_REG_VAR stores that variable's value
                // as the DWord 42, and the binary "1aFF" is stored as the bytes 0x1a, 0xff.
                using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "$_root.d 42", "INIT_APP",
                    "WRITE_REG " + key + ",S,hello", "WRITE_REG_VAR " + key + ",D,_root.d", "WRITE_REG " + key + ",B,1aFF",
                    "READ_REG " + key + ",S,_root.s", "READ_REG " + key + ",None,_root.n", "READ_REG HKCU\\Software\\FEWidgetsNoSuchKey,S,_root.k"))
                {
                    // Both a missing value and a missing key are expected to answer with an empty
                    // value.
                    Assert.True(s.Called("SetVariable _root.k = "));
                    Assert.Contains("SetVariable _root.s = hello", s.Calls);
                    Assert.Contains("SetVariable _root.n = ", s.Calls);
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\FEWidgetsSurfaceTests"))
                    {
                        Assert.Equal(42, k.GetValue("D"));
                        Assert.Equal(new byte[] { 0x1a, 0xff }, k.GetValue("B"));
                    }
                }
            }
            finally
            {
                // The test key is removed even after a failure.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\FEWidgetsSurfaceTests");
            }
        }

        [Fact]
        public void ConfigCommandsSaveLoadAndRemove()
        {
            string file = Path.Combine(Surface.AppPath, "wconfig.xml");
            File.Delete(file);
            // A value with commas, such as red,blue, is kept whole. Lookup ignores case, since
            // Color is saved and color is loaded. LOAD_CONFIGM takes names joined by | and answers
            // "3||red,blue", with an empty field for the missing name.
            using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "INIT_APP",
                "SAVE_CONFIG " + file + ",Color,red,blue", "SAVE_CONFIG " + file + ",Size,3", "LOAD_CONFIG " + file + ",color,_root.c",
                "LOAD_CONFIGM " + file + ",size|none|color,_root.m", "REMOVE_CONFIG " + file + ",size", "LOAD_CONFIG " + file + ",size,_root.s"))
            {
                Assert.True(s.Called("SetVariable _root.s = "));
                Assert.Contains("SetVariable _root.c = red,blue", s.Calls);
                Assert.Contains("SetVariable _root.m = 3||red,blue", s.Calls);
            }
        }

        [Fact]
        public void TextAndListInputGiveWhatThePersonChose()
        {
            // LIST_INPUT takes label, value pairs. Picking index 1 is expected to give b, the
            // value of the second pair.
            using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "INIT_APP",
                "TEXT_INPUT Your name,_root.t", "LIST_INPUT Colour,Red|r|Blue|b,_root.l,true"))
            {
                Form f = Dialogs.WaitForForm("TextInput");
                s.OnDialog(f, delegate { f.Controls["TxtInput"].Text = "Ann"; });
                // The first menu item confirms the dialog; it is clicked on the dialog's thread.
                f.Invoke((MethodInvoker)delegate { f.Menu.MenuItems[0].PerformClick(); });
                Assert.True(s.Called("SetVariable _root.t = Ann"));
                f = Dialogs.WaitForForm("ListInput");
                s.OnDialog(f, delegate { ((ComboBox)f.Controls["List"]).SelectedIndex = 1; });
                f.Invoke((MethodInvoker)delegate { f.Menu.MenuItems[0].PerformClick(); });
                Assert.True(s.Called("SetVariable _root.l = b"));
            }
        }

        [Fact]
        public void BrowseFilesGivesTheTappedFileOrNothingOnCancel()
        {
            Directory.CreateDirectory(Path.Combine(Surface.AppPath, "images/app"));
            // Blank 240 by 40 pictures stand in for the row images the file selector loads from
            // images/app.
            foreach (string name in new[] { "FileBack", "FileBackSel", "FolderBack", "FolderBackSel" })
                using (Bitmap b = new Bitmap(240, 40))
                    b.Save(Path.Combine(Surface.AppPath, "images/app/" + name + ".jpg"), ImageFormat.Jpeg);
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fewbrowse" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(dir + "/a.xml", "");
            File.WriteAllText(dir + "/b.txt", "");
            try
            {
                using (Surface s = new Surface(Fp7, "", "<Providers/>", Margin, "INIT_APP",
                    "BROWSE_FILES " + dir + ",*.xml,_root.b", "BROWSE_FILES " + dir + ",*.xml,_root.c"))
                {
                    Form f = Dialogs.WaitForForm("FileSelector"), first = f;
                    try
                    {
                        // Rows: "..." then a.xml; a tap before the list is laid out finds no row.
                        for (int i = 0; i < 20 && !first.IsDisposed && first.Visible; i++)
                        {
                            // A tap at one and a half row heights hits the second row, a.xml. It
                            // is retried up to 20 times until the dialog closes or hides.
                            Ui.TapList(f, ((KListControl)f.Controls["WList"]).ItemHeight * 3 / 2);
                            Wait.Until(() => first.IsDisposed || !first.Visible, 500);
                        }
                        Assert.True(s.Called("SetVariable _root.b = " + dir + "/a.xml"));
                        Assert.True(Wait.Until(() => (f = Dialogs.Find("FileSelector")) != null && f != first && f.Visible));
                        Ui.Menu(f, "Cancel");
                        Assert.True(s.Called("SetVariable _root.c = "));
                    }
                    finally
                    {
                        // Any selector still open is cancelled, so the surface can be disposed.
                        if ((f = Dialogs.Find("FileSelector")) != null)
                            Ui.Menu(f, "Cancel");
                    }
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void OtherCommandsGoToTheProviderThatRegisteredThem()
        {
            using (Surface s = new Surface(Fp7, "", Recorder.List, Margin, "INIT_APP", "ECHO _root.e", "NOPE x"))
            {
                Assert.True(s.Called("SetVariable _root.e = echo"));
                Assert.True(Recorder.Saw("ECHO _root.e"));
                // A command no provider registered is expected to show a "NO HANDLER: NOPE"
                // dialog.
                Assert.True(Dialogs.Shown("NO HANDLER: NOPE"));
            }
        }

        [Fact]
        public void SuspendReleasesTheMovieAndActivationReplaysPendingActions()
        {
            // The suspend delay is 100 ms, and with ReloadOnDeactivate set, activation is expected
            // to load the movie again.
            using (Surface s = new Surface(Sets("ReloadOnDeactivate", "true", "SuspendTime", "100"), "", Recorder.List, Margin, "ON Closed CONT_DEACT", "INIT_APP"))
            {
                Assert.True(Started(s));
                s.Control.Suspend();
                Assert.True(s.Called("CallFunction RaiseEvent(Closed\t\t@Suspend@)"));
                Assert.Contains("Quality low", s.Calls);
                Assert.True(Wait.Until(() => s.Control.State == ControlState.Suspended));
                Assert.Contains("LoadMovie file://" + Surface.AppPath + "\\idle.swf", s.Calls);
                // While the surface is suspended, the provider sets a variable and drops a widget
                // through the container.
                s.Form.Invoke((MethodInvoker)delegate
                {
                    Recorder.Host.SetVariable("_root.p", "1");
                    Recorder.Host.DropWidget("NOTE", 1.5f, 2f);
                });
                Assert.True(s.Called("CallFunction DropWidget(NOTE;1.5;2;-1)"));
                List<string> calls = s.Calls;
                // The lite movie is expected to be loaded twice: once at start and once on
                // reactivation.
                Assert.Equal(2, calls.Count(c => c == "LoadMovie file://\\Trusted\\fwmainlite.swf"));
                // The variable set while suspended is expected to reach the movie only after the
                // Activated event, so it was held and replayed.
                Assert.True(calls.IndexOf("SetVariable _root.p = 1") > calls.IndexOf("CallFunction RaiseEvent(Invoke CommandsContainer Activated\t)"));
                Assert.Equal("Quality high", calls.Last(c => c.StartsWith("Quality")));
                Assert.True(Recorder.Saw("Dropped NOTE 1.5 2"));
                Assert.True(Started(s));
            }
        }

        /// <summary>
        /// Changes the power state, then pauses 600 ms.
        /// </summary>
        static void Power(int on)
        {
            TodayRun.SetPower(on);
            Thread.Sleep(600);
        }

        [Fact]
        public void PowerOffSuspendsAndPowerOnActivates()
        {
            using (Surface s = new Surface(Sets("SuspendOnPowerOff", "true", "SuspendTime", "100"), "", "<Providers/>", Margin, "INIT_APP"))
            {
                Assert.True(Started(s));
                try
                {
                    Power(0);
                    Assert.True(Wait.Until(() => s.Control.State == ControlState.Suspended));
                    Assert.Contains("Quality low", s.Calls);
                    Power(1);
                    Assert.True(Started(s));
                    Assert.Contains("CallFunction RaiseEvent(Activated\t)", s.Calls);
                    Assert.Equal("Quality high", s.Calls.Last(c => c.StartsWith("Quality")));
                    // Without a reload the widgets get PowerOn right away.
                    Assert.True(s.Called("CallFunction RaiseEvent(PowerOn\t)"));
                    // With SuspendOnPowerOff false, a power cycle must leave the surface activated
                    // and still raise PowerOn.
                    MainConfigProvider.SetConfig("SuspendOnPowerOff", "false");
                    Power(0);
                    Power(1);
                    Assert.True(Wait.Until(() => s.Calls.Count(c => c == "CallFunction RaiseEvent(PowerOn\t)") == 2));
                    Assert.Equal(ControlState.Activated, s.Control.State);
                }
                finally
                {
                    // Power is turned back on even after a failure, so later tests do not start
                    // powered off.
                    Power(1);
                }
            }
        }

        [Fact]
        public void RotationAppliesTheLandscapeLayout()
        {
            using (Surface s = new Surface(new[] { "l[0]0", Widget("CLOCK", "50", "5"), "l[0]1", Widget("CLOCK", "10", "20") },
                Fp7, "", "<Providers/>", Margin, "INIT_APP"))
            {
                Assert.True(Started(s));
                Assert.Contains("CallFunction LayoutWidgets(;0;CLOCKW;10;20)", s.Calls);
                // A 320 by 240 client area is wider than tall. The test expects the surface to
                // switch from l[0]1's position 10, 20 to l[0]0's position 50, 5.
                s.Form.Invoke((MethodInvoker)delegate { s.Form.ClientSize = new Size(320, 240); });
                Assert.True(s.Called("CallFunction LayoutWidgets(;0;CLOCKW;50;5)"));
            }
        }
    }
}
