/*
 * Checks four device-facing facilities of the program: finding a running program by name, the
 * window watcher, the registry monitor and power notifications. Each test starts the facility,
 * makes a change from outside it (a started process, a focus change, a registry write or a power
 * setting), and polls with Wait.Until for the expected report. The monitor and power tests then
 * dispose the facility, make one more change, and check that nothing more is reported. Registry
 * values and the power state that the tests change are put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>The program's own rules that rest on the device: processes, windows, registry, power.</summary>
    public class DeviceRuleTests
    {
        /// <summary>
        /// Starts a real FEWidgetsToday.exe so that isExeRunning has a process to find.
        /// </summary>
        [Fact]
        public void ActionPrepFindsARunningProgramByItsExactExeName()
        {
            // Without arguments FEWidgetsToday.exe stays open on its message.
            Process p = TodayRun.Mono(Surface.AppPath, "FEWidgetsToday.exe");
            try
            {
                // Polled, because the started process shows up in the process list only after it
                // has started.
                Assert.True(Wait.Until(delegate { return ActionPrep.isExeRunning(new string[] { "FEWidgets.exe", "FEWidgetsToday.exe" }); }));
                // The match is case-sensitive and needs the .exe suffix: a lowercased name and a
                // name without the extension both give false.
                Assert.False(ActionPrep.isExeRunning(new string[] { "fewidgetstoday.exe", "FEWidgetsToday" }));
            }
            finally
            {
                p.Kill();
                // Waits for the process to end so that the check below sees only programs not
                // started by this test.
                p.WaitForExit(10000);
            }
            // Another person's FEWidgets.exe or FEWidgetsToday.exe may run on this machine too.
            Assert.Equal(TodayRun.Programs(null).Count > 0, ActionPrep.isExeRunning(new string[] { "FEWidgets.exe", "FEWidgetsToday.exe" }));
        }

        [Fact]
        public void WindowWatcherReportsAChangeOfProcessOnlyWhenTheFrontWindowsProcessChanges()
        {
            const string key = @"HKEY_LOCAL_MACHINE\Software\FEWidgets";
            // Kept so that the finally block can put back the NativeHandle this test overwrites.
            object native = Registry.GetValue(key, "NativeHandle", null);
            Form a = null, b = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            // One UI thread owns both forms, so a and b belong to this process; b is shown from
            // a's Shown handler, and the event is set once both are up.
            Thread ui = new Thread(delegate ()
            {
                a = new Form();
                b = new Form();
                a.Shown += delegate { b.Show(); shown.Set(); };
                Application.Run(a);
            });
            ui.Start();
            List<string> changes = new List<string>();
            WindowWatcher w = new WindowWatcher();
            try
            {
                Assert.True(shown.WaitOne(10000));
                // As in the Today screen: the Today item takes form a in, the watcher starts on it.
                int item = Process.GetCurrentProcess().Id + 1;
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\FEWidgets"))
                {
                    k.SetValue("NativeHandle", item, RegistryValueKind.DWord);
                    k.Flush();
                }
                Microsoft.WindowsCE.Forms.Message m = Microsoft.WindowsCE.Forms.Message.Create(new IntPtr(item), 1234, IntPtr.Zero, a.Handle);
                MessageWindow.SendMessage(ref m);
                // The watcher is given a's handle before the handler is attached and it is
                // enabled.
                w.Initialize(a.Handle);
                // Each report is stored as "processChanged inMyProcess" text, so it can be
                // compared with strings such as "True False".
                w.WindowChanged += delegate (bool processChanged, bool inMyProcess)
                {
                    lock (changes)
                        changes.Add(processChanged + " " + inMyProcess);
                };
                // Polls every 50 ms, well inside the 5 s each focus step waits.
                w.Interval = 50;
                w.Enabled = true;
                // The watcher takes the window in front when its thread starts.
                Thread.Sleep(500);
                // XFocus moves the focus and offers Other, a window outside this process.
                using (XFocus x = new XFocus())
                {
                    Action<IntPtr, string> focus = delegate (IntPtr window, string change)
                    {
                        x.Focus(window);
                        // Only the latest report counts, so an older report that happens to match
                        // does not pass the step.
                        bool seen = Wait.Until(delegate { lock (changes) return changes.Count > 0 && changes[changes.Count - 1] == change; }, 5000);
                        lock (changes)
                            Assert.True(seen, change + " expected after: " + string.Join(", ", changes));
                    };
                    // The sequence runs as follows. From Other's process to a gives a new process
                    // that is this one (True True). Moving to b stays in the same process (False
                    // True). Moving to x.Other changes to a foreign process (True False), and the
                    // static InProcess then reads false. Moving back to a gives True True again.
                    focus(a.Handle, "True True");
                    focus(b.Handle, "False True");
                    focus(x.Other, "True False");
                    Assert.False(WindowWatcher.InProcess);
                    focus(a.Handle, "True True");
                }
            }
            finally
            {
                // The watcher is stopped first, then both forms are closed on their own thread
                // through Invoke; this ends Application.Run so that the join can return.
                w.Enabled = false;
                if (a != null)
                    a.Invoke(new MethodInvoker(delegate { b.Close(); a.Close(); }));
                ui.Join(10000);
                // Put back only if a value existed before the test.
                if (native != null)
                    Registry.SetValue(key, "NativeHandle", native, RegistryValueKind.DWord);
            }
        }

        [Fact]
        public void RegistryMonitorRaisesChangedWithTheNewValueUntilDisposed()
        {
            const string key = @"HKEY_CURRENT_USER\Software\FEWidgetsTests";
            // Starts at 1 before the monitor exists, so the write of 2 is a change.
            Registry.SetValue(key, "Monitored", 1, RegistryValueKind.DWord);
            List<object> values = new List<object>();
            RegistryMonitor monitor = new RegistryMonitor(RegistryRoot.HKEY_CURRENT_USER, @"Software\FEWidgetsTests", "Monitored");
            monitor.Changed += delegate (object sender, RegistryChangedEventArgs e)
            {
                lock (values)
                    values.Add(e.Value);
            };
            try
            {
                Registry.SetValue(key, "Monitored", 2, RegistryValueKind.DWord);
                // Contains boxes 2 and compares with Equals, so it matches only an int 2 in
                // e.Value, not a long or a string.
                Assert.True(Wait.Until(delegate { lock (values) return values.Contains(2); }, 5000));
                monitor.Dispose();
                Registry.SetValue(key, "Monitored", 3, RegistryValueKind.DWord);
                // Gives the disposed monitor a full second in which it could still report 3.
                Thread.Sleep(1000);
                lock (values)
                    Assert.DoesNotContain(3, values);
            }
            finally
            {
                // Deletes the whole test key, whether or not the assertions passed.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\FEWidgetsTests");
            }
        }

        [Fact]
        public void PowerNotificationsRaisePowerOffAndPowerOnUntilDisposed()
        {
            List<string> events = new List<string>();
            PowerNotifications pn = new PowerNotifications();
            pn.PowerOff += delegate { lock (events) events.Add("off"); };
            pn.PowerOn += delegate { lock (events) events.Add("on"); };
            try
            {
                // 0 turns the power off and 1 turns it back on; each event is awaited before the
                // next change is made.
                TodayRun.SetPower(0);
                Assert.True(Wait.Until(delegate { lock (events) return events.Contains("off"); }, 5000), "PowerOff");
                TodayRun.SetPower(1);
                Assert.True(Wait.Until(delegate { lock (events) return events.Contains("on"); }, 5000), "PowerOn");
                pn.Dispose();
                TodayRun.SetPower(0);
                Thread.Sleep(1000);
                // The exact list, in order, proves there was one event each and none after
                // Dispose.
                lock (events)
                    Assert.Equal(new string[] { "off", "on" }, events.ToArray());
            }
            finally
            {
                // Leaves the power on even when an assertion fails.
                TodayRun.SetPower(1);
            }
        }
    }
}
