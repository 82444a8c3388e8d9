// Stand-in for the device's Microsoft.WindowsCE.Forms: a message-only window and its messages,
// delivered through the device stand-in's window table.
using System;
using BelteNo.Win32API;

namespace Microsoft.WindowsCE.Forms
{
    public struct Message
    {
        /// <summary>
        /// Fields here, where the Compact Framework's Message exposes HWnd, Msg, WParam, LParam and
        /// Result as properties.
        /// </summary>
        public IntPtr HWnd;
        public int Msg;
        public IntPtr WParam;
        public IntPtr LParam;
        public IntPtr Result;

        public static Message Create(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            Message m = new Message();
            m.HWnd = hWnd;
            m.Msg = msg;
            m.WParam = wParam;
            m.LParam = lParam;
            return m;
        }
    }

    public class MessageWindow : IDisposable
    {
        IntPtr hwnd;

        public MessageWindow()
        {
            hwnd = Windows.Register(this);
        }

        public IntPtr Hwnd
        {
            get { return hwnd; }
        }

        internal void Deliver(ref Message m)
        {
            WndProc(ref m);
        }

        protected virtual void WndProc(ref Message m)
        {
        }

        public void Dispose()
        {
            Windows.Unregister(hwnd);
        }

        public static void SendMessage(ref Message m)
        {
            m.Result = Windows.Send(m.HWnd, m.Msg, m.WParam, m.LParam);
        }

        public static void PostMessage(ref Message m)
        {
            Windows.Post(m.HWnd, m.Msg, m.WParam, m.LParam);
        }
    }
}
