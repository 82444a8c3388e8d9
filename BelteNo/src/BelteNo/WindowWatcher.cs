/*
 * Polls the foreground window on a background thread and raises WindowChanged when it changes. The
 * event reports whether the new window's process differs from the previous one's and whether it
 * belongs to this application. A change to another process's window is reported only when that
 * window's rectangle contains ControlArea or the primary screen's working area. Initialize records
 * this process's id from a window handle. The ids, ControlArea and the InProcess flag are static,
 * so every watcher and MustHide share them.
 */
using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using BelteNo.Win32API;

namespace BelteNo
{
    public class WindowWatcher
    {
        public event WindowChangedHandler WindowChanged;
        private bool m_enabled;
        private bool m_stopThread;

        private IntPtr m_lastForeWindow;
        private uint m_lastPID;
        /// <summary>
        /// Process id counted as this application; it stays zero until Initialize or MustHide fills
        /// it.
        /// </summary>
        private static uint m_myPID = 0;
        private static bool _inProcess = true;
        /// <summary>
        /// Also counted as this application by the watcher thread, though not by MustHide.
        /// </summary>
        private static uint initialPid = 0;
        public static int SystemMenuHeight
        {
            get
            {
                // SM_CYMENU
                return Win32.GetSystemMetrics(15);
            }
        }


        /// <summary>
        /// Screen area to watch; a foreign window counts only if its rectangle fully contains it.
        /// The default is a 1x1 square at the origin.
        /// </summary>
        public static Rectangle ControlArea = new Rectangle(0, 0, 1, 1);


        private bool _Initialized = false;
        public bool Initialized
        {
            get
            {
                return _Initialized;
            }
            set
            {
                _Initialized = value;
            }
        }
        public WindowWatcher()
        {
            Interval = 100;
        }
        public static bool InProcess
        {
            get { return _inProcess; }
        }

        /// <summary>
        /// For a top-level window, that window's process is taken as this application. For a child
        /// window, the parent's process is taken, and the child's process is also kept in
        /// initialPid.
        /// </summary>
        public void Initialize(IntPtr hwnd)
        {

            m_enabled = false;
            this._Initialized = true;
            m_lastForeWindow = IntPtr.Zero;
            m_lastPID = 0;

            IntPtr pparent = Win32.GetParent(hwnd);
            if (pparent == IntPtr.Zero)
			{
                Win32.GetWindowThreadProcessId(hwnd, out m_myPID);
                return;
            }
            else
            {
				Win32.GetWindowThreadProcessId(hwnd, out initialPid);
				Win32.GetWindowThreadProcessId(pparent, out m_myPID);
            }
        }
        public int Interval
        {
            get;
            set;
        }
        public bool Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {

                // Disabling only raises the stop flag. Enabled stays true until the thread wakes,
                // up to Interval ms later; enabling again before then lowers the flag, so the
                // thread goes on.
                if (value == m_enabled)
                {
                    if (value)
                        m_stopThread = false;
                    return;
                }
                if (value)
                {
                    m_enabled = true;
                    Thread t = new Thread(WatcherThreadProc);
                    t.IsBackground = true;
                    t.Start();
                }
                else
                {
                    m_stopThread = true;
                }
            }
        }

 
        /// <summary>
        /// Needs no Initialize, because on first use it takes the process id from hwnd or its
        /// parent. Returns true only when the foreground window belongs to another process and its
        /// rectangle contains ControlArea or the working area.
        /// </summary>
        public static bool MustHide(IntPtr hwnd)
        {
            if (m_myPID == 0)
            {
                IntPtr pp = Win32.GetParent(hwnd);
                if (pp == IntPtr.Zero)
                    Win32.GetWindowThreadProcessId(hwnd, out m_myPID);
                else
                    Win32.GetWindowThreadProcessId(pp, out m_myPID);
            }

            IntPtr foreWindow = Win32.GetForegroundWindow();

            uint foreWindowPID;
            Win32.GetWindowThreadProcessId(foreWindow, out foreWindowPID);

            bool thisProcess = foreWindowPID == m_myPID;
            if (!thisProcess)
            {
                Rectangle WinRect = new Rectangle();
                Win32.GetWindowRect(foreWindow, ref WinRect);
                if (WinRect.Contains(ControlArea)||WinRect.Contains(Screen.PrimaryScreen.WorkingArea))
                    return true; 
            }

            return false;
        }

        /// <summary>
        /// Runs until m_stopThread is set, which is checked once per Interval. It then clears
        /// m_enabled so the Enabled setter can start a new thread.
        /// </summary>
        void WatcherThreadProc()
        {
            m_stopThread = false;
            // The window in front at start becomes the baseline, so it raises no event.
            m_lastForeWindow = Win32.GetForegroundWindow();
            Win32.GetWindowThreadProcessId(m_lastForeWindow, out m_lastPID);

            while (!m_stopThread)
            {
                IntPtr foreWindow = Win32.GetForegroundWindow();
                if (foreWindow != m_lastForeWindow)
                {
                    uint foreWindowPID;
                    Win32.GetWindowThreadProcessId(foreWindow,
                                                    out foreWindowPID);
                    bool pidChanged = false;
                    // m_lastPID follows every foreground change, including ones not reported.
                    // pidChanged therefore compares with the last window seen, not the last one
                    // reported.
                    if (foreWindowPID != m_lastPID)
                    {
                        pidChanged = true;
                        m_lastPID = foreWindowPID;
                    }
                    bool thisProcess = foreWindowPID == m_myPID ||initialPid == foreWindowPID ;
                    if (WindowChanged != null)
                    {
                        if (!thisProcess)
                        {
                            Rectangle WinRect = new Rectangle();
                            Win32.GetWindowRect(foreWindow, ref WinRect);
                            if (WinRect.Contains(ControlArea)||WinRect.Contains(Screen.PrimaryScreen.WorkingArea))
                                WindowChanged(pidChanged, thisProcess);
                        }
                        else
                            WindowChanged(pidChanged, thisProcess);
                    }
                    // Updated on every change whether or not anyone listens, and exposed through
                    // the static InProcess property.
                    _inProcess = thisProcess;
                    m_lastForeWindow = foreWindow;
                }
                // Interval is read on each pass, so a new value applies from the next sleep.
                Thread.Sleep(Interval);
            }
            m_enabled = false;
        }     
    }
}
