/*
 * Checks the rules that the surface's jobs depend on. Each test builds a Surface from settings,
 * widget, provider and layout text plus a startup script, then asserts on the dialogs shown, the
 * calls the surface recorded and the control's state. Every Surface is owned by a using block, so
 * it is disposed when the test ends. The last test drives the static MainCommandQueue directly and
 * disposes it in a finally block.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using Xunit;
using static FEWidgets.Tests.SurfaceJobTests;

namespace FEWidgets.Tests
{
    /// <summary>The rules the surface's jobs rest on: widget and layout files, coordinates, suspension.</summary>
    public class SurfaceRuleTests
    {
        [Fact]
        public void WidgetsLackingAnAttributeOrDisabledAreLeftOutWhole()
        {
            // Widget A has no Width and widget D is Disabled, so both are dropped entirely. The
            // missing attribute is reported in a dialog naming its line, and startup still goes on
            // to load the Clock widget alone.
            using (Surface s = new Surface(Fp7, "<Widget Icon=\"a.png\" Widget=\"a.swf\" UniqueID=\"A\" Height=\"1\" IconTop=\"2\" IconLeft=\"3\"/>\n"
                + "<Widget Disabled=\"true\" Icon=\"d.png\" Widget=\"d.swf\" UniqueID=\"D\" Width=\"1\" Height=\"1\" IconTop=\"2\" IconLeft=\"3\"/>\n" + Clock,
                "<Providers/>", Margin, "INIT_APP"))
            {
                Assert.True(Dialogs.Shown("Missing Width specification. Line:2"));
                // Only the clock's values appear in LoadWidgets, separated by semicolons. Nothing
                // of A or D appears.
                Assert.True(s.Called("CallFunction LoadWidgets(c.png;c.swf;CLOCK;100;50;1;2;;;;)"));
            }
        }

        [Fact]
        public void StartupRestoresTheLayoutSetLastUsed()
        {
            // The array alternates layout names and contents: l[0] holds an empty layout 0 and a
            // CLOCK layout 1, while l[1] holds a NOTE layout 1. Because CurrentLayout names l[1],
            // NOTE at 7,8 is laid out rather than CLOCK.
            using (Surface s = new Surface(new[] { "l[0]0", "", "l[0]1", Widget("CLOCK", "1", "1"), "l[1]1", Widget("NOTE", "7", "8") },
                Fp7 + Sets("CurrentLayout", "l[1]"), "", "<Providers/>", Margin, "INIT_APP"))
                Assert.True(s.Called("CallFunction LayoutWidgets(;1;NOTEW;7;8)"));
        }

        [Fact]
        public void ProviderDropsKeepCoordinatesThatCurrentCoordsReadsBackUnderAnyCulture()
        {
            using (Surface s = new Surface(Fp7, "", Recorder.List, Margin, "INIT_APP"))
            {
                Assert.True(Started(s));
                // The drop is made under de-DE, where the decimal separator is a comma. The saved
                // culture is restored in finally so the thread's later work is unaffected.
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                try
                {
                    Recorder.Host.DropWidget("NOTE", 12.5f, 3f);
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                }
                float x, y;
                // These checks run under the original culture and still expect 12.5 written with a
                // dot, so the drop must store and format the value independently of culture.
                Assert.True(Recorder.Host.CurrentCoords("NOTE", out x, out y));
                Assert.Equal(12.5f, x);
                Assert.Contains("CallFunction DropWidget(NOTE;12.5;3;-1)", s.Calls);
                Assert.True(Recorder.Saw("Dropped NOTE 12.5 3"));
            }
        }

        [Fact]
        public void ActivateWithinSuspendTimeCancelsTheSuspend()
        {
            using (Surface s = new Surface(Sets("SuspendTime", "300"), "", "<Providers/>", Margin, "INIT_APP"))
            {
                Assert.True(Started(s));
                // With SuspendTime 300, Suspend only reaches SuspendTimeout. Activate inside that
                // window returns false, and after 800 ms the control is Activated with no Quality
                // low ever sent.
                s.Control.Suspend();
                Assert.Equal(ControlState.SuspendTimeout, s.Control.State);
                Assert.False(s.Control.Activate());
                Thread.Sleep(800);
                Assert.Equal(ControlState.Activated, s.Control.State);
                Assert.DoesNotContain("Quality low", s.Calls);
            }
        }

        [Fact]
        public void ActivationOrSuspensionArrivingMidWayIsReplayed()
        {
            using (Surface s = new Surface(Sets("ReloadOnDeactivate", "true", "SuspendTime", "100"), "", "<Providers/>", Margin, "INIT_APP"))
            {
                const string closed = "CallFunction RaiseEvent(Closed\t\t@Suspend@)", reload = "LoadMovie file://\\Trusted\\fwmainlite.swf";
                Assert.True(Started(s));
                s.Control.Suspend();
                Assert.True(s.Called(closed));
                // Activating during the suspend returns true but waits in ActivatePending. Only
                // playing CONT_DEACT lets it finish, which loads the main movie a second time.
                Assert.True(s.Control.Activate());
                Assert.Equal(ControlState.ActivatePending, s.Control.State);
                s.Play("CONT_DEACT");
                Assert.True(Wait.Until(() => s.Calls.Count(c => c == reload) == 2));
                Assert.True(Started(s));

                s.Control.Suspend(); // a suspend after the first one waits SuspendTime again
                Assert.True(Wait.Until(() => s.Calls.Count(c => c == closed) == 2, 15000));
                s.Play("CONT_DEACT");
                Assert.True(Wait.Until(() => s.Control.State == ControlState.Suspended));
                // Activate and Suspend run back to back on the form's thread, so the suspend
                // arrives while the activation is still pending and is held as SuspendPending. The
                // activation still reloads once, for a third reload, and the held suspend is then
                // replayed, for a third Closed.
                s.Form.Invoke((MethodInvoker)delegate
                {
                    s.Control.Activate();
                    s.Control.Suspend();
                    Assert.Equal(ControlState.SuspendPending, s.Control.State);
                });
                Assert.True(Wait.Until(() => s.Calls.Count(c => c == closed) == 3, 15000));
                Assert.Equal(3, s.Calls.Count(c => c == reload));
            }
        }

        [Fact]
        public void AMainCommandThatThrowsLeavesTheQueueRunningTheNext()
        {
            ManualResetEvent ran = new ManualResetEvent(false);
            // The first command throws. The second must still run within 5 s, and the shared queue
            // is disposed in finally whatever the outcome.
            MainCommandQueue.QueueCommand(delegate { throw new InvalidOperationException("bad command"); }, null);
            MainCommandQueue.QueueCommand(delegate { ran.Set(); }, null);
            try
            {
                Assert.True(ran.WaitOne(5000));
            }
            finally
            {
                MainCommandQueue.Dispose();
            }
        }
    }
}
