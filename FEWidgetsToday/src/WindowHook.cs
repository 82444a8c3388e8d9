/*
 * Subclasses the form's window so its messages are seen before the Compact Framework handles them,
 * and turns them and watcher notifications into the Attached, Activated and DeActivated events.
 * The constructor installs WndProc, and messages it does not fully handle are passed to the saved
 * previous procedure.
 */
using System;
using System.Windows.Forms;
using Microsoft.WindowsCE.Forms;
using BelteNo;
using System.Runtime.InteropServices;

namespace FEWidgetsToday
{
    public class WindowHook
    {
        private FEWidgetsTodayForm form;
        /// <summary>
        /// Kept in a field so the delegate stays alive while native code holds its function
        /// pointer.
        /// </summary>
        private BelteNo.Win32API.WindowProcCallback newWindowProc;
        private IntPtr realWindowProc = IntPtr.Zero;

        public event EventHandler Attached;

        public WindowHook(FEWidgetsTodayForm form)
        {
            this.form = form;

            newWindowProc = new BelteNo.Win32API.WindowProcCallback(WndProc);
            // -4 is GWL_WNDPROC; SetWindowLong returns the previous procedure, which is saved for
            // CallWindowProc.
            realWindowProc =
                BelteNo.Win32API.Win32.SetWindowLong(
                    form.Handle,
                    -4,
                    Marshal.GetFunctionPointerForDelegate(newWindowProc)
                    );
        }

        private int WndProc(IntPtr hwnd, uint msg, uint wParam, uint lParam)
        {
            if (msg == 20)
            {
                //Suppress background erasing
                return 1;
            }
            else if (msg == 2)
            {
                //window closed, stop watching it
                if (form.watcher != null)
                {
                    form.watcher.Enabled = false;
                    form.watcher = null;
                }
            }
            else if (msg == 1234)
            {
                // The watcher's Initialized flag means only the first 1234 message raises Attached
                // and sets up the watcher; later ones are simply answered with 1.
                if (!form.watcher.Initialized)
                {
                    //call event on first initialize message
                    if (Attached != null)
                        Attached(this, EventArgs.Empty);

                    form.watcher.Initialize(form.Handle);
                    form.watcher.WindowChanged += new WindowChangedHandler(watcher_WindowChanged);
                    form.watcher.Enabled = true;
                    form.watcher.Interval = 200;
                }
                return 1;
            }
            return BelteNo.Win32API.Win32.CallWindowProc(realWindowProc, hwnd, msg, wParam, lParam);
        }

        public event EventHandler Activated;

        public event EventHandler DeActivated;

        /// <summary>
        /// Only a switch between processes raises an event: Activated when the foreground moves
        /// into this process, DeActivated when it leaves.
        /// </summary>
        public void watcher_WindowChanged(bool processChanged, bool inMyProcess)
        {

            if (processChanged)
            {
                if (inMyProcess)
                {
                    if (Activated != null)
                        Activated(this, EventArgs.Empty);
                }
                else
                {
                    if (DeActivated != null)
                        DeActivated(this, EventArgs.Empty);
                }
            }
        }
    }
}
