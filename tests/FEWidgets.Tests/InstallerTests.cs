/*
 * Tests the widget installer against a throwaway copy of the built application folder that
 * ConfigProvider.AppPath points at while the test runs. Package and WidgetDef build package
 * folders under App\pk. A test then either runs WInstaller.exe as a child process through Run, or
 * calls WidgetInstaller.InstallWidget and InstallProvider directly with this instance's Providers
 * and Widgets dictionaries. It then checks the files, the XML lists, those dictionaries and
 * WidgetInstaller.LastError. RecordingConfigurator leaves one line in configurator.txt per
 * Uninstalling call, so a test can read back which calls it got. xUnit builds a new instance for
 * every test, so each test gets its own folder, and Dispose restores AppPath and deletes that
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using BelteNo.Config;
using BelteNo.Plugins.Interfaces;
using Ionic.Zip;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>A configurator that notes each call in configurator.txt of the application folder.</summary>
    public class RecordingConfigurator : IConfigurator
    {
        /// <summary>
        /// Does nothing, so only Uninstalling leaves a trace.
        /// </summary>
        public void Open(string AppPath) { }
        public void Uninstalling(bool updating)
        {
            // The bool prints as "True" or "False", and each call adds its own line, which is what
            // the tests compare against exactly.
            File.AppendAllText(ConfigProvider.AppPath + "\\configurator.txt", "Uninstalling " + updating + "\n");
        }
    }

    /// <summary>
    /// Each test works in a fresh copy of the built application folder, the installer's own
    /// statics pointed at it; WInstaller.exe runs from it as a child process, as a user runs it.
    /// </summary>
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Resolved once per process: two folders up from the installer assembly's folder, then
        /// app; GetFullPath folds the ".." parts away.
        /// </summary>
        static readonly string Built = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(WidgetInstaller).Assembly.Location), "..", "..", "app"));
        /// <summary>
        /// Written into a definition's Configurator attribute; the constructor copies
        /// FEWidgets.Tests.dll into App so the type can be loaded from there.
        /// </summary>
        const string Recording = "FEWidgets.Tests.RecordingConfigurator, FEWidgets.Tests.dll";
        /// <summary>
        /// Captured before the constructor overwrites it, so Dispose puts back whatever held before
        /// this test.
        /// </summary>
        string oldAppPath = ConfigProvider.AppPath;
        /// <summary>
        /// The "N" GUID format has no dashes, so every instance gets a distinct folder name.
        /// </summary>
        string App = Path.Combine(Path.GetTempPath(), "installer" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The in-memory lists handed to WidgetInstaller; tests check they change, or stay as they
        /// were, along with the files.
        /// </summary>
        Dictionary<string, PInfo> Providers = new Dictionary<string, PInfo>();
        Dictionary<string, WInfo> Widgets = new Dictionary<string, WInfo>();
        /// <summary>
        /// Counts progress callbacks from InstallWidget and InstallProvider.
        /// </summary>
        int steps;

        public InstallerTests()
        {
            // The suffix after Built keeps its leading separator, so Built\images\Back.jpg becomes
            // App\images\Back.jpg; the folder is made first because File.Copy creates none.
            foreach (string f in Directory.GetFiles(Built, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(App + f.Substring(Built.Length)));
                File.Copy(f, App + f.Substring(Built.Length));
            }
            // The test assembly and the xunit assemblies it references go beside WInstaller.exe,
            // so the child process can load RecordingConfigurator.
            foreach (string f in new string[] { "FEWidgets.Tests.dll", "xunit.core.dll", "xunit.abstractions.dll" })
                File.Copy(Path.Combine(Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location), f), Path.Combine(App, f));
            // Empty lists and an empty installed folder, so each test starts with nothing
            // installed, whatever the build shipped.
            File.WriteAllText(Path.Combine(App, "cmd_providers.xml"), "<Providers />");
            File.WriteAllText(Path.Combine(App, "widgets.xml"), "<Widgets />");
            Directory.CreateDirectory(Path.Combine(App, "installed"));
            ConfigProvider.AppPath = App;
        }

        public void Dispose()
        {
            // Restored before the folder goes, so no later code points at a deleted path.
            ConfigProvider.AppPath = oldAppPath;
            Directory.Delete(App, true);
        }

        /// <summary>
        /// Runs WInstaller.exe from the copy with the given arguments, allows it 60 s, kills it and
        /// fails on timeout, and otherwise requires exit code 0.
        /// </summary>
        void Run(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(App, "WInstaller.exe"), args);
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.Fail("WInstaller.exe " + args + " did not end in 60 s (-install and -uninstall wait while FEWidgets or FEWidgetsToday runs on this machine)");
                }
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>A package folder: the definition file, then name/content pairs.</summary>
        string Package(string name, string defName, string def, params string[] files)
        {
            // files must come in name/content pairs; an odd count makes files[i + 1] throw on the
            // last name.
            string dir = Path.Combine(App, "pk", name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, defName), def);
            for (int i = 0; i < files.Length; i += 2)
            {
                // Names such as "sub/data.txt" need their subfolder first.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, files[i])));
                File.WriteAllText(Path.Combine(dir, files[i]), files[i + 1]);
            }
            // The install calls take the definition file's path, not the folder.
            return Path.Combine(dir, defName);
        }

        /// <summary>
        /// The element is left open, so extra must close it: " /&gt;" for a bare widget or
        /// "&gt;...&lt;/Widget&gt;" with child elements; "TESTW" gives FriendlyName "TESTW widget".
        /// </summary>
        static string WidgetDef(string id, string version, string movie, string extra)
        {
            return "<Widget UniqueID=\"" + id + "\" FriendlyName=\"" + id + " widget\" Version=\"" + version + "\" Icon=\"icon.jpg\" Widget=\"" + movie
                + "\" Width=\"200\" Height=\"60\" IconTop=\"0\" IconLeft=\"0\"" + extra;
        }

        bool InstallWidget(string def)
        {
            return WidgetInstaller.InstallWidget(def, Providers, Widgets, delegate { steps++; });
        }

        bool InstallProvider(string def)
        {
            return WidgetInstaller.InstallProvider(def, Providers, delegate { steps++; });
        }

        string Read(string file)
        {
            // Returns null for a missing file, so a test can assert that a file was never written.
            return File.Exists(Path.Combine(App, file)) ? File.ReadAllText(Path.Combine(App, file)) : null;
        }

        [Fact]
        public void InitialInstallUnpacksTheContentAndWritesBothLayouts()
        {
            Run("-initial_install");
            Dictionary<string, WInfo> widgets = WidgetInstaller.GetWidgets();
            Assert.True(widgets.Count >= 2);
            foreach (WInfo w in widgets.Values)
                Assert.True(File.Exists(App + "\\" + w.WidgetFile) && File.Exists(App + "\\" + w.IconFile), w.WidgetFile);
            Assert.True(File.Exists(App + "\\images\\Back.jpg") && File.Exists(App + "\\images\\BackL.jpg"));
            // Layout l[0]1 takes Back.jpg and layout l[0]0 takes BackL.jpg.
            Assert.Contains("Back.jpg", Read("layouts/l[0]1.xml"));
            Assert.Contains("BackL.jpg", Read("layouts/l[0]0.xml"));
            // simple_config.xml must hold one setting of each of the three types.
            foreach (string type in new string[] { "Boolean", "Number", "String" })
                Assert.Contains("Type=\"" + type + "\"", Read("configurators/simple_config.xml"));
        }

        [Fact]
        public void InstallPutsEveryPackageInPlaceAndDropsTheArchives()
        {
            string w = Package("w", "widget_def.xml", WidgetDef("TESTW", "1.0", "test.swf", " />"), "test.swf", "movie", "icon.jpg", "icon");
            string p = Package("p", "provider_def.xml", "<Provider Type=\"FECommandProvider.FECommandProvider\" Assembly=\"FECommandProvider.dll\" />");
            // A real provider assembly for the provider package, copied in from the application
            // folder.
            File.Copy(Path.Combine(App, "FECommandProvider.dll"), Path.Combine(App, "pk", "p", "FECommandProvider.dll"));
            Directory.CreateDirectory(Path.Combine(App, "install"));
            foreach (string def in new string[] { w, p })
            {
                using (ZipFile z = new ZipFile())
                {
                    // Each package folder becomes install\<folder>.zip, here w.zip and p.zip, with
                    // the folder's contents at the archive root.
                    z.AddDirectory(Path.GetDirectoryName(def));
                    z.Save(Path.Combine(App, "install", Path.GetFileName(Path.GetDirectoryName(def)) + ".zip"));
                }
            }
            Run("-install");
            // Every archive is gone once the run has ended.
            Assert.Empty(Directory.GetFiles(Path.Combine(App, "install")));
            WInfo info = WidgetInstaller.GetWidgets()["TESTW"];
            // Files go under widgets\<UniqueID>, with backslashes.
            Assert.Equal("widgets\\TESTW\\test.swf", info.WidgetFile);
            Assert.Equal("movie", Read("widgets/TESTW/test.swf"));
            Assert.Equal("icon", Read(info.IconFile));
            Assert.Equal(1, WidgetInstaller.GetProviders()["FECommandProvider.FECommandProvider"].Major);
            // The install record that the last test reads.
            Assert.True(File.Exists(Path.Combine(App, "installed", "TESTW.txt")));
        }

        [Fact]
        public void UninstallTellsTheConfiguratorAndRemovesTheWidgetAndItsFiles()
        {
            // KEEPW is there to show that an uninstall leaves other widgets alone.
            Assert.True(InstallWidget(Package("k", "widget_def.xml", WidgetDef("KEEPW", "1.0", "k.swf", " />"), "k.swf", "k", "icon.jpg", "i")));
            Assert.True(InstallWidget(Package("r", "widget_def.xml", WidgetDef("RECW", "1.0", "r.swf", " Configurator=\"" + Recording + "\" />"), "r.swf", "r", "icon.jpg", "i")));
            Run("-uninstall RECW");
            // One line saying False: a plain uninstall is not an update, whereas a reinstall
            // reports True.
            Assert.Equal("Uninstalling False\n", Read("configurator.txt"));
            Assert.Equal(new string[] { "KEEPW" }, new List<string>(WidgetInstaller.GetWidgets().Keys).ToArray());
            Assert.False(Directory.Exists(Path.Combine(App, "widgets", "RECW")));
            Assert.False(File.Exists(Path.Combine(App, "installed", "RECW.txt")));
            Assert.Equal("k", Read("widgets/KEEPW/k.swf"));
        }

        [Fact]
        public void ConfOpensTheCommonConfiguratorWindowForAShippedWidget()
        {
            Run("-initial_install");
            IConfigurator c = WidgetInstaller.GetConfigurator("CLOCKW");
            Assert.Equal("FEConfigurators.CommonConfigurator", c.GetType().FullName);
            Dialogs.Start();
            // Open runs on a background thread of its own, and the end of that thread is taken as
            // the sign that the window has closed.
            Thread ui = new Thread(delegate () { c.Open(App); });
            ui.IsBackground = true;
            ui.Start();
            Form wnd = Dialogs.WaitForForm("CommonConfiguratorWnd");
            Assert.NotNull(wnd);
            // Closed from its own thread, again until the dialog has ended: a close that comes
            // while it is still loading is lost.
            Assert.True(Wait.Until(delegate
            {
                try
                {
                    // A close is skipped while a message box is up, and the Dialogs watcher
                    // answers that box; once the window has gone, Invoke throws, and Join decides.
                    wnd.Invoke(new MethodInvoker(delegate { if (Dialogs.Find("FMessageBox") == null) wnd.Close(); }));
                }
                catch (Exception)
                {
                }
                // Each attempt waits up to 200 ms for Open's thread, within Until's default 10 s.
                return ui.Join(200);
            }));
            // With a timeout of 0, the messages answered so far are still checked at least once.
            Assert.False(Dialogs.Shown("simple_config", 0));
        }

        [Fact]
        public void ProviderIsInstalledOnlyOverAnOlderVersionOfTheSameType()
        {
            string def = Package("p", "provider_def.xml", "<Provider Type=\"T.P\" Assembly=\"P.dll\" />");
            // Any real assembly serves as P.dll here.
            File.Copy(Path.Combine(App, "FEConfigurators.dll"), Path.Combine(App, "pk", "p", "P.dll"));
            // Installed versions 1.0.0, 1.0.1 and 0.9.9: the package may replace only the 0.9.9
            // entry.
            int[][] installed = { new int[] { 1, 0, 0 }, new int[] { 1, 0, 1 }, new int[] { 0, 9, 9 } };
            bool[] expected = { false, false, true };
            for (int i = 0; i < installed.Length; i++)
            {
                // The file is reset each round, so Contains sees only what this round wrote.
                File.WriteAllText(Path.Combine(App, "cmd_providers.xml"), "<Providers />");
                PInfo old = new PInfo();
                old.Type = "T.P";
                old.Major = installed[i][0]; old.Minor = installed[i][1]; old.Build = installed[i][2];
                Providers["T.P"] = old;
                // Declining to install over the same or a newer version still returns true.
                Assert.True(InstallProvider(def));
                Assert.Equal(expected[i], File.Exists(Path.Combine(App, "P.dll")));
                Assert.Equal(expected[i], Read("cmd_providers.xml").Contains("Type=\"T.P\" Assembly=\"P.dll\""));
                // Compared by reference: a replaced entry is a new PInfo object.
                Assert.Equal(expected[i], Providers["T.P"] != old);
            }
        }

        [Fact]
        public void ReinstallReplacesTheEntryAfterTellingTheOldConfigurator()
        {
            Assert.True(InstallWidget(Package("v1", "widget_def.xml", WidgetDef("RECW", "1.0", "one.swf", " Configurator=\"" + Recording + "\" />"), "one.swf", "1", "icon.jpg", "i")));
            // There has been no uninstall yet, so the file does not exist.
            Assert.Null(Read("configurator.txt"));
            steps = 0;
            Assert.True(InstallWidget(Package("v2", "widget_def.xml", WidgetDef("RECW", "2.0", "two.swf", " />"), "two.swf", "2", "icon.jpg", "i")));
            // Any count from one to six progress steps is accepted.
            Assert.InRange(steps, 1, 6);
            Assert.Equal("Uninstalling True\n", Read("configurator.txt"));
            // A split that yields two parts means exactly one RECW entry: the entry is replaced,
            // not added.
            Assert.Equal(2, Read("widgets.xml").Split(new string[] { "UniqueID=\"RECW\"" }, StringSplitOptions.None).Length);
            Dictionary<string, WInfo> widgets = WidgetInstaller.GetWidgets();
            Assert.Equal("2.0", widgets["RECW"].Version);
            // v2 has no Configurator attribute, which reads back as an empty string.
            Assert.Equal("", widgets["RECW"].Configurator);
            Assert.Equal("2.0", Widgets["RECW"].Version);
            Assert.False(File.Exists(Path.Combine(App, "widgets", "RECW", "one.swf")));
            Assert.Equal("2", Read("widgets/RECW/two.swf"));
        }

        [Fact]
        public void BadPackageLeavesBothListsAndTheFolderAsTheyWere()
        {
            Assert.True(InstallWidget(Package("ok", "widget_def.xml", WidgetDef("OKW", "1.0", "ok.swf", " />"), "ok.swf", "ok", "icon.jpg", "i")));
            string widgets = Read("widgets.xml"), providers = Read("cmd_providers.xml");
            // noicon lacks icon.jpg, nowidth lacks the Width attribute, and nodll names a P.dll
            // the package lacks; each error must name the missing piece.
            string[] defs =
            {
                Package("noicon", "widget_def.xml", WidgetDef("BADW", "1.0", "bad.swf", "><Provider Type=\"T.P\" Assembly=\"P.dll\" /></Widget>"), "bad.swf", "b", "P.dll", "p"),
                Package("nowidth", "widget_def.xml", WidgetDef("BADW", "1.0", "bad.swf", " />").Replace("Width=\"200\" ", ""), "bad.swf", "b", "icon.jpg", "i"),
                Package("nodll", "widget_def.xml", WidgetDef("BADW", "1.0", "bad.swf", "><Provider Type=\"T.P\" Assembly=\"P.dll\" /></Widget>"), "bad.swf", "b", "icon.jpg", "i"),
            };
            string[] errors = { "icon.jpg", "Width", "P.dll" };
            for (int i = 0; i < defs.Length; i++)
            {
                Assert.False(InstallWidget(defs[i]));
                Assert.Contains(errors[i], WidgetInstaller.LastError);
            }
            Assert.False(InstallProvider(Package("p", "provider_def.xml", "<Provider Type=\"T.P\" Assembly=\"P.dll\" />")));
            Assert.Contains("P.dll", WidgetInstaller.LastError);
            Assert.Equal(widgets, Read("widgets.xml"));
            Assert.Equal(providers, Read("cmd_providers.xml"));
            Assert.Equal(new string[] { "OKW" }, new List<string>(Widgets.Keys).ToArray());
            // noicon shipped P.dll but failed on its icon, so neither the provider list nor
            // App\P.dll may show a partial install.
            Assert.Empty(Providers);
            Assert.False(Directory.Exists(Path.Combine(App, "widgets", "BADW")) || File.Exists(Path.Combine(App, "P.dll")));
        }

        [Fact]
        public void InstallRecordNamesTheWidgetFilesItWrote()
        {
            string def = Package("r", "widget_def.xml", WidgetDef("RECW", "1.0", "r.swf", "><Provider Type=\"T.P\" Assembly=\"P.dll\" /></Widget>"),
                "r.swf", "r", "icon.jpg", "i", "sub/data.txt", "d", "P.dll", "p");
            Assert.True(InstallWidget(def));
            // Slashes are normalised, the trailing newline's empty entry is dropped, and the
            // entries are sorted because their order is not fixed.
            List<string> record = new List<string>(File.ReadAllText(Path.Combine(App, "installed", "RECW.txt")).Replace('/', '\\').Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            record.Sort();
            // Only the files under widgets\RECW are listed; the provider assembly is not.
            Assert.Equal(new string[] { "widgets\\RECW\\icon.jpg", "widgets\\RECW\\r.swf", "widgets\\RECW\\sub\\data.txt" }, record.ToArray());
            // The provider assembly lands in the application folder's root, not beside the widget.
            Assert.Equal("p", Read("P.dll"));
            Assert.False(File.Exists(Path.Combine(App, "widgets", "RECW", "P.dll")));
        }
    }
}
