/*
 * Tests the settings screen. SettingsScreen writes settings.xml and a movie of GET and SET lines
 * to /Trusted/fwsettings.swf, builds MainConfigFlash on a thread that runs its own message loop,
 * and waits until the appended GET QUALITY has filled _root.done. The tests then read the movie's
 * variables from the player, and the stored settings through SurfaceJobTests.Setting. The Today
 * heights are checked in the HKLM Software\FEWidgets key, and the tests put back any registry
 * values they change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using HostingLibrary;
using Microsoft.Win32;
using Xunit;
using static FEWidgets.Tests.SurfaceJobTests;

namespace FEWidgets.Tests
{
    /// <summary>
    /// The settings screen as FEWidgets.exe -config shows it, on a UI thread of its own; its movie
    /// (\Trusted\fwsettings.swf) plays the given lines, then asks GET QUALITY into _root.done.
    /// </summary>
    class SettingsScreen : IDisposable
    {
        /// <summary>
        /// Created on the ui thread; Dispose closes it through Invoke on that thread.
        /// </summary>
        MainConfigFlash form;
        public FlashPlayer Flash;
        Thread ui;

        public SettingsScreen(string settings, params string[] movie)
        {
            File.WriteAllText(Path.Combine(Surface.AppPath, "settings.xml"), "<Settings>" + settings + "</Settings>");
            // A rooted path, not one under the tests' folder.
            Directory.CreateDirectory("/Trusted");
            File.WriteAllLines("/Trusted/fwsettings.swf", movie);
            // Appended after the caller's lines, so its answer in _root.done marks that the movie
            // has reached its end.
            File.AppendAllText("/Trusted/fwsettings.swf", "GET QUALITY|_root.done\n");
            // Flash is assigned on the ui thread. The constructor waits for this signal so that
            // Flash is not null when it starts polling it.
            ManualResetEvent created = new ManualResetEvent(false);
            ui = new Thread(delegate ()
            {
                form = new MainConfigFlash();
                Flash = (FlashPlayer)form.Controls["FL"];
                created.Set();
                // Blocks this thread until the form closes.
                Application.Run(form);
            });
            ui.Start();
            created.WaitOne();
            Assert.True(Wait.Until(() => Flash.GetVariable("_root.done") != null));
        }

        public void Dispose()
        {
            // Closing on the form's own thread ends Application.Run; Join then waits for the
            // thread for at most ten seconds.
            form.Invoke((MethodInvoker)form.Close);
            ui.Join(10000);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SettingsScreenAnswersEachGetAndStoresEachSet()
        {
            // Each use opens the key anew: Mono drops a key's handle when another opening of the
            // same key is closed.
            const string key = @"HKEY_LOCAL_MACHINE\Software\FEWidgets";
            // Old values are kept, or null when they are absent, so the finally block can restore
            // them.
            object height = Registry.GetValue(key, "TodayHeight", null), heightL = Registry.GetValue(key, "TodayHeightL", null);
            Registry.SetValue(key, "TodayHeight", 100);
            Registry.SetValue(key, "TodayHeightL", 80);
            try
            {
                using (SettingsScreen s = new SettingsScreen(Sets("Quality", "medium", "HapticTimeout", "40", "BarButtonMarginIncrease", "8",
                    "ForceScaling", "false", "QualityOnDrag", "low", "BatterySaving", "true", "ReloadOnDeactivate", "true",
                    "SuspendOnPowerOff", "true", "SuspendTime", "20000", "HideTray", "false"),
                    "GET QUALITY|_root.q", "GET HAPTIC|_root.h", "GET SCALING|_root.s", "GET TODAY|_root.t", "GET PERFORMANCE|_root.p",
                    "GET BATTERY|_root.b", "SET QUALITY|low", "SET HAPTIC|50|true", "SET SCALING|2|true", "SET TODAY|120|90|true|true|true",
                    "SET PERFORMANCE|1", "SET BATTERY|1|false|15"))
                {
                    // The GET answers are traced from the settings and registry above. TODAY
                    // starts with the heights 100 and 80. BATTERY ends with 20 from SuspendTime
                    // 20000, and SCALING reads 8|false from BarButtonMarginIncrease 8 and
                    // ForceScaling false.
                    Assert.Equal(new[] { "medium", "40|true", "8|false", "100|80|true|true|false", "2", "2|true|20" },
                        Array.ConvertAll(new[] { "q", "h", "s", "t", "p", "b" }, v => s.Flash.GetVariable("_root." + v)));
                }
                // Read after the screen has closed. The expected values follow from the SET lines:
                // for example, SET BATTERY's last field 15 is stored as SuspendTime 15000, and SET
                // HAPTIC's 50 as HapticTimeout.
                Assert.Equal(new[] { "low", "50", "2", "true", "true", "medium", "true", "false", "false", "15000" },
                    Array.ConvertAll(new[] { "Quality", "HapticTimeout", "BarButtonMarginIncrease", "ForceScaling", "HideTray", "QualityOnDrag",
                        "BatterySaving", "ReloadOnDeactivate", "SuspendOnPowerOff", "SuspendTime" }, Setting));
                // SET TODAY's two numbers go to the registry, not to settings.xml.
                Assert.Equal(120, Registry.GetValue(key, "TodayHeight", null));
                Assert.Equal(90, Registry.GetValue(key, "TodayHeightL", null));
            }
            finally
            {
                // The two values are removed first and then set again only where they existed
                // before, so a value that was absent stays absent.
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\FEWidgets", true))
                {
                    foreach (string name in new[] { "TodayHeight", "TodayHeightL" })
                        k.DeleteValue(name, false);
                    if (height != null)
                        k.SetValue("TodayHeight", height);
                    if (heightL != null)
                        k.SetValue("TodayHeightL", heightL);
                }
            }
        }

        [Fact]
        public void TodaySizeIsStoredWhenTheProgramsKeyIsMissing()
        {
            // Every value of the key is copied out first, because the test deletes the whole key
            // and must rebuild it afterwards.
            Dictionary<string, object> saved = new Dictionary<string, object>();
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"Software\FEWidgets"))
                if (k != null)
                    foreach (string name in k.GetValueNames())
                        saved[name] = k.GetValue(name);
            // The false argument means no exception is thrown if the key is already gone.
            Registry.LocalMachine.DeleteSubKey(@"Software\FEWidgets", false);
            try
            {
                // SET TODAY must create the missing key itself for TodayHeight to read back as 70.
                using (new SettingsScreen("", "SET TODAY|70|0|true|false|true"))
                    Assert.Equal(70, Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\FEWidgets", "TodayHeight", null));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKey(@"Software\FEWidgets", false);
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\FEWidgets"))
                    foreach (KeyValuePair<string, object> v in saved)
                        k.SetValue(v.Key, v.Value);
            }
        }

        [Fact]
        public void ModesSetComeBackFromGetAndUnsetOnesHaveDefaults()
        {
            // With an empty settings file, the expected defaults are quality high, scaling
            // 160|true and battery 0|false|10. Each BATTERY and PERFORMANCE mode set is expected
            // to come back from the next GET. SET HAPTIC|50|false is expected to read back as
            // 30|false.
            using (SettingsScreen s = new SettingsScreen("", "GET QUALITY|_root.q", "GET SCALING|_root.s", "GET BATTERY|_root.b",
                "SET BATTERY|0|true|15", "GET BATTERY|_root.b0", "SET BATTERY|1|true|5", "GET BATTERY|_root.b1",
                "SET BATTERY|2|false|7", "GET BATTERY|_root.b2", "SET PERFORMANCE|0", "GET PERFORMANCE|_root.p0",
                "SET PERFORMANCE|1", "GET PERFORMANCE|_root.p1", "SET HAPTIC|50|false", "GET HAPTIC|_root.h"))
                Assert.Equal(new[] { "high", "160|true", "0|false|10", "0|false|15", "1|true|5", "2|false|7", "0", "1", "30|false" },
                    Array.ConvertAll(new[] { "q", "s", "b", "b0", "b1", "b2", "p0", "p1", "h" }, v => s.Flash.GetVariable("_root." + v)));
        }
    }
}
