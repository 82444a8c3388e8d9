// Stand-in for the Windows Mobile device: its window manager. One table of window procedures
// serves MessageWindow and SetWindowLong/CallWindowProc; windows are this process's controls and
// message windows. The Today item's window (HKLM\Software\FEWidgets, NativeHandle) answers message
// 1234 carrying a form's handle by taking that form in (from then on the form's parent is the Today
// item's window) and sending 1234 to the form, as the Today item does. The Today item's window
// belongs to the Today screen's process, whose id is its handle. When the Today screen unloads the
// item (HKLM\Software\Microsoft\Today\Items\FEWidgets, DLL made blank), its window goes away and
// closes the forms it took in.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.WindowsCE.Forms;

namespace BelteNo.Win32API
{
    internal static class Windows
    {
        public static readonly IntPtr Desktop = new IntPtr(0x10);
        const int TodayAttach = 1234;

        static Dictionary<IntPtr, WindowProcCallback> procs = new Dictionary<IntPtr, WindowProcCallback>();
        static Dictionary<IntPtr, IntPtr> procPointers = new Dictionary<IntPtr, IntPtr>();
        static Dictionary<IntPtr, MessageWindow> messageWindows = new Dictionary<IntPtr, MessageWindow>();
        static Dictionary<IntPtr, IntPtr> takenIn = new Dictionary<IntPtr, IntPtr>();
        static int nextMessageWindow = 0x7E000000;
        static RegistryWatch todayItemUnload;

        static readonly WindowProcCallback defaultProc = delegate(IntPtr h, uint m, uint w, uint l) { return 0; };
        static readonly IntPtr defaultProcPointer = Marshal.GetFunctionPointerForDelegate(defaultProc);

        public static IntPtr Register(MessageWindow w)
        {
            lock (procs)
            {
                IntPtr h = new IntPtr(nextMessageWindow++);
                messageWindows[h] = w;
                return h;
            }
        }

        public static void Unregister(IntPtr h)
        {
            lock (procs)
            {
                messageWindows.Remove(h);
            }
        }

        public static bool IsMessageWindow(IntPtr h)
        {
            lock (procs)
            {
                return messageWindows.ContainsKey(h);
            }
        }

        /// <summary>Replaces the window's procedure and gives back the one it had.</summary>
        public static IntPtr SetProc(IntPtr hwnd, IntPtr proc)
        {
            WindowProcCallback d = (WindowProcCallback)Marshal.GetDelegateForFunctionPointer(proc, typeof(WindowProcCallback));
            lock (procs)
            {
                IntPtr old;
                if (!procPointers.TryGetValue(hwnd, out old))
                    old = defaultProcPointer;
                procs[hwnd] = d;
                procPointers[hwnd] = proc;
                return old;
            }
        }

        public static int CallProc(IntPtr proc, IntPtr hwnd, uint msg, uint wParam, uint lParam)
        {
            if (proc == IntPtr.Zero || proc == defaultProcPointer)
                return 0;
            WindowProcCallback d = (WindowProcCallback)Marshal.GetDelegateForFunctionPointer(proc, typeof(WindowProcCallback));
            return d(hwnd, msg, wParam, lParam);
        }

        public static IntPtr TodayItem()
        {
            object o = DeviceRegistry.Read(@"HKEY_LOCAL_MACHINE\Software\FEWidgets", "NativeHandle");
            return o is int && (int)o != 0 ? new IntPtr((int)o) : IntPtr.Zero;
        }

        /// <summary>Calls the window's procedure at once and gives back its result.</summary>
        public static IntPtr Send(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (hwnd != IntPtr.Zero && hwnd == TodayItem())
            {
                if (msg != TodayAttach || lParam == IntPtr.Zero)
                    return IntPtr.Zero;
                lock (procs)
                {
                    takenIn[lParam] = hwnd;
                    if (todayItemUnload == null)
                        todayItemUnload = new RegistryWatch(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Today\Items\FEWidgets", "DLL", TodayItemChanged);
                }
                return Send(lParam, TodayAttach, IntPtr.Zero, lParam);
            }
            MessageWindow mw;
            WindowProcCallback proc;
            lock (procs)
            {
                messageWindows.TryGetValue(hwnd, out mw);
                procs.TryGetValue(hwnd, out proc);
            }
            if (mw != null)
            {
                Microsoft.WindowsCE.Forms.Message m = Microsoft.WindowsCE.Forms.Message.Create(hwnd, msg, wParam, lParam);
                mw.Deliver(ref m);
                return m.Result;
            }
            if (proc != null)
                return new IntPtr(proc(hwnd, (uint)msg, (uint)wParam.ToInt64(), (uint)lParam.ToInt64()));
            return IntPtr.Zero;
        }

        /// <summary>A blank DLL value unloads the Today item: the forms it took in are closed.</summary>
        static void TodayItemChanged(object dll)
        {
            if ((dll as string) != "")
                return;
            List<IntPtr> forms;
            lock (procs)
            {
                forms = new List<IntPtr>(takenIn.Keys);
            }
            foreach (IntPtr h in forms)
            {
                Form f = ControlOf(h) as Form;
                if (f != null)
                    f.BeginInvoke(new MethodInvoker(f.Close));
            }
        }

        /// <summary>The Today item's window for a form it has taken in, else IntPtr.Zero.</summary>
        public static IntPtr TakenInBy(IntPtr hwnd)
        {
            IntPtr parent;
            lock (procs)
            {
                takenIn.TryGetValue(hwnd, out parent);
            }
            return parent;
        }

        /// <summary>Calls the window's procedure later, on another thread.</summary>
        public static bool Post(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (hwnd == IntPtr.Zero)
                return false;
            ThreadPool.QueueUserWorkItem(delegate { Send(hwnd, msg, wParam, lParam); });
            return true;
        }

        public static Control ControlOf(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero || hwnd == Desktop)
                return null;
            try
            {
                return Control.FromHandle(hwnd);
            }
            catch
            {
                return null;
            }
        }

        public static IntPtr HandleOf(Control c)
        {
            return c.IsHandleCreated ? c.Handle : IntPtr.Zero;
        }

        public static List<Form> OpenForms()
        {
            List<Form> forms = new List<Form>();
            try
            {
                foreach (Form f in Application.OpenForms)
                    if (!f.IsDisposed && f.IsHandleCreated)
                        forms.Add(f);
            }
            catch (InvalidOperationException)
            {
            }
            return forms;
        }

        public static IEnumerable<IntPtr> Children(IntPtr hwnd)
        {
            List<IntPtr> list = new List<IntPtr>();
            if (hwnd == Desktop)
            {
                foreach (Form f in OpenForms())
                    list.Add(f.Handle);
            }
            else
            {
                Control c = ControlOf(hwnd);
                if (c != null)
                    foreach (Control child in c.Controls)
                        if (child.IsHandleCreated)
                            list.Add(child.Handle);
            }
            return list;
        }

        public static void OnUI(Control c, MethodInvoker action)
        {
            if (c.InvokeRequired)
                c.Invoke(action);
            else
                action();
        }
    }

    /// <summary>A point-to-point message queue: WaitForSingleObject waits for a message.</summary>
    internal class MsgQueue
    {
        Queue<byte[]> messages = new Queue<byte[]>();

        public void Post(byte[] message)
        {
            lock (messages)
            {
                messages.Enqueue(message);
                Monitor.PulseAll(messages);
            }
        }

        public bool Wait(int timeout)
        {
            lock (messages)
            {
                if (messages.Count == 0)
                    Monitor.Wait(messages, timeout);
                return messages.Count > 0;
            }
        }

        public byte[] Take()
        {
            lock (messages)
            {
                return messages.Dequeue();
            }
        }
    }

    /// <summary>
    /// Sends a POWER_BROADCAST to each registered queue every time the device's power state
    /// (HKLM\System\State\Power, value On) changes.
    /// </summary>
    internal static class Power
    {
        static List<MsgQueue> queues = new List<MsgQueue>();
        static RegistryWatch watch;

        public static void Register(MsgQueue q)
        {
            lock (queues)
            {
                queues.Add(q);
                if (watch == null)
                    watch = new RegistryWatch(Win32.PowerKey, "On", Changed);
            }
        }

        public static void Unregister(MsgQueue q)
        {
            lock (queues)
            {
                queues.Remove(q);
            }
        }

        static void Changed(object value)
        {
            bool on = Convert.ToInt32(value ?? 1) != 0;
            byte[] name = System.Text.Encoding.Unicode.GetBytes(on ? "on\0" : "suspend\0");
            byte[] m = new byte[12 + name.Length];
            BitConverter.GetBytes((int)PowerState.Set).CopyTo(m, 0);
            BitConverter.GetBytes((int)(on ? PowerState.On : PowerState.Off)).CopyTo(m, 4);
            BitConverter.GetBytes(name.Length).CopyTo(m, 8);
            name.CopyTo(m, 12);
            lock (queues)
            {
                foreach (MsgQueue q in queues)
                    q.Post(m);
            }
        }
    }
}
