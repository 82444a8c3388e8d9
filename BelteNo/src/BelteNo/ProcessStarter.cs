/*
 * Starts and stops processes through native calls. CreateProcess launches a program, can wait for
 * it to end, and closes the process and thread handles it receives in a ProcessInfo. Execute
 * passes a file to ShellExecuteEx using unmanaged copies of the file name and parameters.
 * isExeRunning walks a toolhelp snapshot for any of the given executable names. Kill polls
 * isExeRunning every 300 ms, kills the found process once 10 seconds have passed, and waits up to
 * 120 seconds in all for it to disappear.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using BelteNo.Win32API;
using System.Diagnostics;
using System.Threading;

namespace BelteNo
{
    public class ProcessStarter
    {
        public int GetPInvokeError()
        {
            return Win32.GetLastError();
        }

        /// <summary>
        /// A null pi is replaced by a local ProcessInfo, so the caller sees the handles only when
        /// it passes one in. The method returns true on every path.
        /// </summary>
        public static bool CreateProcess(string strPath, string strpParams, ProcessInfo pi, bool wait)
        {
            if (pi == null)
                pi = new ProcessInfo();
            byte[] data = new byte[128];

            Win32.CreateProcess(strPath, strpParams, System.IntPtr.Zero, System.IntPtr.Zero, 0, 0, System.IntPtr.Zero, System.IntPtr.Zero, data, pi);
            if (wait)
            {
                // uint.MaxValue as the timeout makes the wait unbounded, so with wait set the call
                // blocks until the process ends.
                Win32.WaitForSingleObject(pi.hProcess, uint.MaxValue);
                int exitCode = 0;
                Win32.GetExitCodeProcess(pi.hProcess, ref exitCode);
            }
            // Both handles are closed before returning, so the caller must not use them afterward.
            Win32.CloseHandle(pi.hProcess);
            Win32.CloseHandle(pi.hThread);

            return true;
        }

        public static void Execute(string filename, string param)
        {
            // A null param passes no parameters, as an empty one does.
            if (param == null)
                param = "";
            // Each buffer holds the string as UTF-16 plus a two-byte terminator; a 10-character
            // name takes 10 * 2 + 2 = 22 bytes.
            IntPtr pfilename = Marshal.AllocHGlobal((filename.Length) * 2 + 2);
            IntPtr pparam = Marshal.AllocHGlobal((param.Length) * 2 + 2);

            Marshal.Copy(System.Text.Encoding.Unicode.GetBytes(filename + '\0'), 0, pfilename, (filename.Length) * 2 + 2);
            Marshal.Copy(System.Text.Encoding.Unicode.GetBytes(param + '\0'), 0, pparam, (param.Length) * 2 + 2);

            SHELLEXECUTEEX info = new SHELLEXECUTEEX();
            if (param != null)
            {
                // write escaped character needed to pass parameters to ShellExecute
                if (param != "")
                {
                    param = param.Replace("\"", "\"\"\"");
                }
            }
            // Parameters are passed only when the file name contains ".exe", and the check is
            // case-sensitive. For other files, lpParameters stays unset.
            bool isExe = (filename.IndexOf(".exe") != -1);
            info.cbSize = 60;
            info.fMask = 0;
            info.hwnd = IntPtr.Zero;
            info.nShow = 0;
            info.hInstApp = IntPtr.Zero;
            info.lpIDList = IntPtr.Zero;
            info.hkeyClass = IntPtr.Zero;
            info.dwHotKey = 0;
            info.hIcon = IntPtr.Zero;
            info.hProcess = IntPtr.Zero;
            if (param != "")
            {
                if (isExe)
                {
                    info.lpParameters = pparam;
                }
            }
            info.lpFile = pfilename;
            Win32.ShellExecuteEx(info);

            // The buffers are freed only after ShellExecuteEx returns, because lpFile and
            // lpParameters point into them during the call.
            Marshal.FreeHGlobal(pfilename);
            Marshal.FreeHGlobal(pparam);
        }

        public static bool isExeRunning(string[] ExeNames, out int pid)
        {
            ProcessEntry32 pe32 = new ProcessEntry32();
            pe32.dwSize = (uint)Marshal.SizeOf(pe32);
            // The flags 0x40000002 ask for a process snapshot.
            int procSnap = Win32.CreateToolhelp32Snapshot(0x40000002, 0);

            if (procSnap != Win32.INVALID_HANDLE_VALUE)
            {
                bool procAvailable;
                procAvailable = Win32.Process32First(procSnap, ref pe32);

                while (procAvailable)
                {
                    for (int i = 0; i < ExeNames.Length ; i++ ) 
                    { 
                        // The == comparison is exact and case-sensitive. The snapshot is closed on
                        // both the found and the not-found paths, and pid is -1 when nothing
                        // matches.
                        if(ExeNames[i] == pe32.szExeFile) 
                        { 
                            Win32.CloseToolhelp32Snapshot(procSnap); 
                            pid=(int)pe32.th32ProcessID; 
                            return true; 
                        } 
                     } 

                    procAvailable = Win32.Process32Next(procSnap, ref pe32);
                }
                Win32.CloseToolhelp32Snapshot(procSnap);
            }
            pid = -1;
            return false;
        }
        /// <summary>
        /// Returns as soon as a poll finds none of the names running. Time is measured from
        /// Environment.TickCount at entry. After more than 10000 ms, the process from the latest
        /// poll is killed, and polling goes on until it is gone or 120000 ms have passed since
        /// entry, at which point a message is shown.
        /// </summary>
        public static void Kill(string[] apps)
        {
            int pid;
            int st = Environment.TickCount;
            bool running;

            do
            {
                running = isExeRunning(apps, out pid);

                if (Environment.TickCount - st > 10000)
                {
                    // Only the process from the last poll is killed, even if several of the names
                    // are running.
                    Process p = Process.GetProcessById(pid);
                    if (p != null)
                        p.Kill();
                    else
                        FMessageBox.Show("Null process");
                    do
                    {
                        running = isExeRunning(apps, out pid);

                        if (Environment.TickCount - st > 120000)
                        {
                            FMessageBox.Show("Could not close BelteNo");
                            return;
                        }
                        Thread.Sleep(300);
                    } while (running);
                    return;
                }

                Thread.Sleep(300);
            } while (running);
        }
    }
}
