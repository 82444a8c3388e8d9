// Stand-in for the Windows Mobile device's system calls (coredll, ossvcs, aygshell, cellcore).
// Each call does the plain real thing on this machine:
// - windows are this process's WinForms controls and MessageWindows, sharing one table of window
//   procedures (Windows.cs); another program's window counts as IntPtr.Zero. The window in front
//   is this process's active form: under Mono, the form that holds the X input focus (with no
//   window manager a click does not move the focus; `xdotool windowfocus` does);
// - processes are this machine's processes, a managed .exe runs under mono; the Toolhelp snapshot
//   names a mono process by the .exe it runs;
// - the device's registry is Mono's registry. Two values stand for device state:
//   HKLM\System\State\Power, value On (1 on, 0 off): the power state, watched for the power
//   notification queues; HKCU\ControlPanel\Notifications\ShellOverrides, value Mode (0 On,
//   1 Vibrate, 2 None): the default notification's sound type;
// - the device has one LED, the vibrator (an unconfigurable cycle); each change prints a line;
// - the wireless devices (phone, Bluetooth, Wi-Fi) keep their states here;
// - icons come from .ico files and from programs' icon resources, read here (the served
//   AsmResolver.PE.Win32Resources 6.0.1 needs MonoMod.Backports for net48, which is not served).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelteNo.Win32API
{
    public class Win32
    {
        public const int GW_HWNDNEXT = 2;
        public const int GW_CHILD = 5;
        public const int WM_ACTIVATE = 6;
        public const int INVALID_HANDLE_VALUE = -1;

        public const string PowerKey = @"HKEY_LOCAL_MACHINE\System\State\Power";
        public const string SoundKey = @"HKEY_CURRENT_USER\ControlPanel\Notifications\ShellOverrides";

        static Win32()
        {
            // A device always has both values.
            if (Registry.GetValue(SoundKey, "Mode", null) == null)
                Registry.SetValue(SoundKey, "Mode", 0, RegistryValueKind.DWord);
            if (Registry.GetValue(PowerKey, "On", null) == null)
                Registry.SetValue(PowerKey, "On", 1, RegistryValueKind.DWord);
        }

        /// <summary>Maps a device path ("\Windows\x.exe") to this machine's form.</summary>
        internal static string LocalPath(string path)
        {
            return path == null ? null : path.Replace('\\', '/');
        }

        #region Screen and windows
        public static int GetSystemMetrics(SM index)
        {
            return GetSystemMetrics((int)index);
        }

        public static int GetSystemMetrics(int index)
        {
            switch (index)
            {
                case 0: return Screen.PrimaryScreen.Bounds.Width;
                case 1: return Screen.PrimaryScreen.Bounds.Height;
                case 15: return SystemInformation.MenuHeight;
                default: return 0;
            }
        }

        public static IntPtr GetDesktopWindow()
        {
            return Windows.Desktop;
        }

        /// <summary>
        /// The desktop's children are this process's open forms; a control's are its child controls.
        /// </summary>
        public static IntPtr GetWindow(IntPtr hwnd, int cmd)
        {
            if (cmd == GW_CHILD)
            {
                foreach (IntPtr h in Windows.Children(hwnd))
                    return h;
                return IntPtr.Zero;
            }
            if (cmd == GW_HWNDNEXT)
            {
                bool found = false;
                IntPtr parent = GetParent(hwnd);
                foreach (IntPtr h in Windows.Children(parent == IntPtr.Zero ? Windows.Desktop : parent))
                {
                    if (found)
                        return h;
                    found = h == hwnd;
                }
            }
            return IntPtr.Zero;
        }

        public static bool ShowWindow(IntPtr hwnd, int cmd)
        {
            Control c = Windows.ControlOf(hwnd);
            if (c == null)
                return false;
            bool was = c.Visible;
            Windows.OnUI(c, delegate { c.Visible = cmd != 0; });
            return was;
        }

        public static IntPtr SetWindowLong(IntPtr hwnd, int index, IntPtr newLong)
        {
            return Windows.SetProc(hwnd, newLong);
        }

        public static int CallWindowProc(IntPtr proc, IntPtr hwnd, uint msg, uint wParam, uint lParam)
        {
            return Windows.CallProc(proc, hwnd, msg, wParam, lParam);
        }

        public static IntPtr GetParent(IntPtr hwnd)
        {
            IntPtr todayItem = Windows.TakenInBy(hwnd);
            if (todayItem != IntPtr.Zero)
                return todayItem;
            Control c = Windows.ControlOf(hwnd);
            return c == null || c.Parent == null ? IntPtr.Zero : c.Parent.Handle;
        }

        /// <summary>
        /// This process's active form; IntPtr.Zero when another program's window is in front.
        /// </summary>
        public static IntPtr GetForegroundWindow()
        {
            Form f = Form.ActiveForm;
            return f == null || f.IsDisposed ? IntPtr.Zero : Windows.HandleOf(f);
        }

        /// <summary>This process for our windows, the Today screen's for the Today item's, else 0.</summary>
        public static uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId)
        {
            if (hwnd != IntPtr.Zero && hwnd == Windows.TodayItem())
            {
                processId = (uint)hwnd.ToInt32();
                return 1;
            }
            if (hwnd != IntPtr.Zero && (Windows.ControlOf(hwnd) != null || Windows.IsMessageWindow(hwnd)))
            {
                processId = (uint)Process.GetCurrentProcess().Id;
                return 1;
            }
            processId = 0;
            return 0;
        }

        public static bool GetWindowRect(IntPtr hwnd, ref Rectangle rect)
        {
            if (hwnd == IntPtr.Zero)
            {
                rect = Screen.PrimaryScreen.Bounds;
                return true;
            }
            Control c = Windows.ControlOf(hwnd);
            if (c == null)
                return false;
            rect = c.Parent == null ? c.Bounds : c.Parent.RectangleToScreen(c.Bounds);
            return true;
        }

        public static IntPtr FindWindow(string className, string windowName)
        {
            foreach (Form f in Windows.OpenForms())
            {
                if (windowName == null || f.Text == windowName)
                    return Windows.HandleOf(f);
            }
            return IntPtr.Zero;
        }
        #endregion

        #region Processes
        static Dictionary<int, object> handles = new Dictionary<int, object>();
        static int nextHandle = 0x100;

        internal static IntPtr NewHandle(object o)
        {
            lock (handles)
            {
                int h = nextHandle++;
                handles[h] = o;
                return new IntPtr(h);
            }
        }

        internal static object HandleObject(IntPtr h)
        {
            lock (handles)
            {
                object o;
                handles.TryGetValue(h.ToInt32(), out o);
                return o;
            }
        }

        public static int CreateToolhelp32Snapshot(uint flags, uint processId)
        {
            List<ProcessEntry32> list = new List<ProcessEntry32>();
            foreach (Process p in Process.GetProcesses())
            {
                ProcessEntry32 e = new ProcessEntry32();
                try
                {
                    e.th32ProcessID = (uint)p.Id;
                    e.szExeFile = ExeFile(p);
                }
                catch
                {
                    continue;
                }
                list.Add(e);
            }
            return NewHandle(new Snapshot(list)).ToInt32();
        }

        /// <summary>
        /// The program file a process runs: for mono, the .exe it was given (the process name of
        /// another mono process is "mono-sgen"); else the process name with ".exe".
        /// </summary>
        static string ExeFile(Process p)
        {
            string[] args = File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0');
            if (Path.GetFileName(args[0]).StartsWith("mono"))
                foreach (string a in args)
                    if (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                        return Path.GetFileName(a);
            return p.ProcessName + ".exe";
        }

        class Snapshot
        {
            public List<ProcessEntry32> Entries;
            public int Next;
            public Snapshot(List<ProcessEntry32> entries) { Entries = entries; }
        }

        public static bool Process32First(int snapshot, ref ProcessEntry32 entry)
        {
            Snapshot s = HandleObject(new IntPtr(snapshot)) as Snapshot;
            if (s == null)
                return false;
            s.Next = 0;
            return Process32Next(snapshot, ref entry);
        }

        public static bool Process32Next(int snapshot, ref ProcessEntry32 entry)
        {
            Snapshot s = HandleObject(new IntPtr(snapshot)) as Snapshot;
            if (s == null || s.Next >= s.Entries.Count)
                return false;
            uint size = entry.dwSize;
            entry = s.Entries[s.Next++];
            entry.dwSize = size;
            return true;
        }

        public static bool CloseToolhelp32Snapshot(int snapshot)
        {
            return CloseHandle(new IntPtr(snapshot));
        }

        public static bool CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            int fInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpCurrentDirectory, byte[] si, ProcessInfo pi)
        {
            Process p = Start(imageName, cmdLine);
            if (p == null)
                return false;
            pi.hProcess = NewHandle(p);
            pi.hThread = NewHandle(p);
            pi.dwProcessID = p.Id;
            return true;
        }

        /// <summary>
        /// Starts a file as the device shell does: an .exe with its parameters, a shortcut
        /// ("size#target args") through its target, any other file through this machine's opener.
        /// </summary>
        internal static Process Start(string file, string parameters)
        {
            try
            {
                string local = LocalPath(file);
                if (local.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    string target = File.ReadAllText(local);
                    target = target.Substring(target.IndexOf('#') + 1).Trim();
                    if (target.StartsWith("\""))
                    {
                        int end = target.IndexOf('"', 1);
                        parameters = target.Substring(end + 1).Trim();
                        target = target.Substring(1, end - 1);
                    }
                    else if (target.IndexOf(' ') != -1)
                    {
                        parameters = target.Substring(target.IndexOf(' ') + 1);
                        target = target.Substring(0, target.IndexOf(' '));
                    }
                    return Start(target, parameters);
                }
                ProcessStartInfo psi = new ProcessStartInfo(local, parameters ?? "");
                psi.UseShellExecute = !local.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                return Process.Start(psi);
            }
            catch (Exception e)
            {
                lastError = 2;
                Console.Error.WriteLine("Could not start " + file + ": " + e.Message);
                return null;
            }
        }

        public static bool ShellExecuteEx(SHELLEXECUTEEX info)
        {
            string file = Marshal.PtrToStringUni(info.lpFile);
            string parameters = info.lpParameters == IntPtr.Zero ? "" : Marshal.PtrToStringUni(info.lpParameters);
            Process p = Start(file, parameters);
            if (p == null)
                return false;
            info.hProcess = NewHandle(p);
            return true;
        }

        public static uint WaitForSingleObject(IntPtr handle, uint milliseconds)
        {
            int timeout = milliseconds == uint.MaxValue ? -1 : (int)milliseconds;
            object o = HandleObject(handle);
            Process p = o as Process;
            if (p != null)
                return p.WaitForExit(timeout) ? 0u : 0x102u;
            MsgQueue q = o as MsgQueue;
            if (q != null)
                return q.Wait(timeout) ? 0u : 0x102u;
            return 0xFFFFFFFF;
        }

        public static bool GetExitCodeProcess(IntPtr process, ref int exitCode)
        {
            Process p = HandleObject(process) as Process;
            if (p == null)
                return false;
            exitCode = p.HasExited ? p.ExitCode : 259;
            return true;
        }

        /// <summary>A message queue's handle also takes the queue off the power notifications.</summary>
        public static bool CloseHandle(IntPtr handle)
        {
            MsgQueue q = HandleObject(handle) as MsgQueue;
            if (q != null)
                Power.Unregister(q);
            lock (handles)
            {
                return handles.Remove(handle.ToInt32());
            }
        }

        static int lastError = 0;

        public static int GetLastError()
        {
            return lastError;
        }
        #endregion

        #region Power notifications
        public static IntPtr CreateMsgQueue(string name, MSGQUEUEOPTIONS options)
        {
            return NewHandle(new MsgQueue());
        }

        /// <summary>Registers the queue; the handle answered is the one StopPowerNotifications takes.</summary>
        public static IntPtr RequestPowerNotifications(IntPtr queue, PowerEventType flags)
        {
            MsgQueue q = HandleObject(queue) as MsgQueue;
            if (q == null)
                return IntPtr.Zero;
            Power.Register(q);
            return NewHandle(q);
        }

        /// <summary>Unregisters the queue behind the handle and closes the handle.</summary>
        public static bool StopPowerNotifications(IntPtr handle)
        {
            return CloseHandle(handle);
        }

        public static bool ReadMsgQueue(IntPtr queue, byte[] buffer, int bufferSize, out int bytesRead, int timeout, out int flags)
        {
            flags = 0;
            bytesRead = 0;
            MsgQueue q = HandleObject(queue) as MsgQueue;
            if (q == null || !q.Wait(timeout))
                return false;
            byte[] m = q.Take();
            bytesRead = Math.Min(m.Length, bufferSize);
            Array.Copy(m, buffer, bytesRead);
            return true;
        }
        #endregion

        #region LEDs
        static Dictionary<int, int> ledStates = new Dictionary<int, int>();

        public static bool NLedGetDeviceInfo(int id, ref NLED_COUNT_INFO info)
        {
            info.cLeds = 1;
            return id == 0;
        }

        public static bool NLedGetDeviceInfo(int id, ref NLED_SUPPORTS_INFO info)
        {
            if (id != 1 || info.Lednum != 0)
                return false;
            // The vibrator: its cycle can't be configured.
            info.lCycleAdjust = -1;
            return true;
        }

        public static bool NLedSetDevice(int id, ref NLED_SETTINGS_INFO info)
        {
            if (id != 2 || info.LedNum != 0)
                return false;
            lock (ledStates)
            {
                int old;
                if (ledStates.TryGetValue(info.LedNum, out old) && old == info.OnOffBlink)
                    return true;
                ledStates[info.LedNum] = info.OnOffBlink;
            }
            Console.WriteLine("LED " + info.LedNum + " (vibrator): " + (info.OnOffBlink == 0 ? "off" : info.OnOffBlink == 1 ? "on" : "blink"));
            return true;
        }
        #endregion

        #region Registry notifications
        public static int CERegistryNotifyCallback(IntPtr root, string subKey, string valueName, REGISTRYNOTIFYCALLBACK callback,
            uint userData, IntPtr condition, ref IntPtr notify)
        {
            string hive;
            switch ((uint)root.ToInt64())
            {
                case 0x80000000: hive = "HKEY_CLASSES_ROOT"; break;
                case 0x80000001: hive = "HKEY_CURRENT_USER"; break;
                case 0x80000002: hive = "HKEY_LOCAL_MACHINE"; break;
                default: return unchecked((int)0x80070057);
            }
            IntPtr h = IntPtr.Zero;
            RegistryWatch w = new RegistryWatch(hive + "\\" + subKey, valueName, delegate(object value)
            {
                byte data = 0;
                callback(h, userData, ref data, 0);
            });
            h = NewHandle(w);
            notify = h;
            return 0;
        }

        public static int RegistryCloseNotification(IntPtr notify)
        {
            RegistryWatch w = HandleObject(notify) as RegistryWatch;
            if (w != null)
                w.Dispose();
            CloseHandle(notify);
            return 0;
        }
        #endregion

        #region Version info
        const int FixedFileInfoSize = 52;

        public static int GetFileVersionInfoSize(string fileName, ref int handle)
        {
            handle = 0;
            return FileVersion(fileName) == null ? 0 : FixedFileInfoSize;
        }

        static Version FileVersion(string fileName)
        {
            string local = LocalPath(fileName);
            if (!File.Exists(local))
                return null;
            try
            {
                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(local);
                if (fvi.FileMajorPart != 0 || fvi.FileMinorPart != 0 || fvi.FileBuildPart != 0)
                    return new Version(fvi.FileMajorPart, fvi.FileMinorPart, fvi.FileBuildPart, fvi.FilePrivatePart);
            }
            catch
            {
            }
            try
            {
                return AssemblyName.GetAssemblyName(local).Version;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the file's VS_FIXEDFILEINFO block: signature, structure version, then the file
        /// version as two doublewords (major.minor, build.revision).
        /// </summary>
        public static bool GetFileVersionInfo(string fileName, int handle, int length, IntPtr data)
        {
            Version v = FileVersion(fileName);
            if (v == null || length < FixedFileInfoSize)
                return false;
            byte[] block = new byte[FixedFileInfoSize];
            BitConverter.GetBytes(0xFEEF04BD).CopyTo(block, 0);
            BitConverter.GetBytes(0x00010000).CopyTo(block, 4);
            BitConverter.GetBytes((ushort)v.Minor).CopyTo(block, 8);
            BitConverter.GetBytes((ushort)v.Major).CopyTo(block, 10);
            BitConverter.GetBytes((ushort)Math.Max(v.Revision, 0)).CopyTo(block, 12);
            BitConverter.GetBytes((ushort)Math.Max(v.Build, 0)).CopyTo(block, 14);
            Array.Copy(block, 8, block, 16, 8);
            Marshal.Copy(block, 0, data, FixedFileInfoSize);
            return true;
        }

        public static bool VerQueryValue(IntPtr block, string subBlock, ref IntPtr buffer, ref int length)
        {
            if (subBlock != "\\")
                return false;
            buffer = block;
            length = FixedFileInfoSize;
            return true;
        }
        #endregion

        #region Sound
        public static int SndSetSound(SoundEvent evt, SoundFileInfo info, bool suppressUI)
        {
            if (evt != SoundEvent.DefaultNotification)
                return -1;
            int mode = info.sstType == SoundType.Vibrate ? 1 : info.sstType == SoundType.None ? 2 : 0;
            Registry.SetValue(SoundKey, "Mode", mode, RegistryValueKind.DWord);
            return 0;
        }

        public static int SndGetSound(SoundEvent evt, SoundFileInfo info)
        {
            if (evt != SoundEvent.DefaultNotification)
                return -1;
            int mode = Convert.ToInt32(DeviceRegistry.Read(SoundKey, "Mode") ?? 0);
            info.sstType = mode == 1 ? SoundType.Vibrate : mode == 2 ? SoundType.None : SoundType.On;
            return 0;
        }
        #endregion

        #region Icons and folders
        /// <summary>
        /// Reads a .ico file, or the index-th icon group of an .exe or .dll (a negative index names
        /// the group's id), and gives one icon of each size asked for.
        /// </summary>
        public static int ExtractIconEx(string file, int index, IntPtr[] large, IntPtr[] small, uint icons)
        {
            string local = LocalPath(file);
            try
            {
                byte[] ico = File.ReadAllBytes(local);
                if (!local.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
                    ico = GroupIcon(ico, index);
                else if (index != 0)
                    ico = null;
                if (ico == null)
                    return 0;
                if (large != null && large.Length > 0)
                    large[0] = IconHandle(ico, 32);
                if (small != null && small.Length > 0)
                    small[0] = IconHandle(ico, 16);
                return 1;
            }
            catch
            {
                return 0;
            }
        }

        static IntPtr IconHandle(byte[] ico, int size)
        {
            using (Icon icon = new Icon(new MemoryStream(ico), size, size))
            using (Bitmap b = new Bitmap(icon.ToBitmap(), size, size))
                return b.GetHicon();
        }

        /// <summary>
        /// A program's icon group (RT_GROUP_ICON) with the images (RT_ICON) it names, laid out as a
        /// .ico file; null when the program has no such group.
        /// </summary>
        static byte[] GroupIcon(byte[] pe, int index)
        {
            int nt = BitConverter.ToInt32(pe, 0x3C), opt = nt + 24, root = -1, delta = 0;
            int rva = BitConverter.ToInt32(pe, opt + (BitConverter.ToUInt16(pe, opt) == 0x20B ? 128 : 112));
            int first = opt + BitConverter.ToUInt16(pe, nt + 20);
            for (int s = first; s < first + 40 * BitConverter.ToUInt16(pe, nt + 6); s += 40)
            {
                int va = BitConverter.ToInt32(pe, s + 12);
                if (rva >= va && rva < va + BitConverter.ToInt32(pe, s + 8))
                {
                    delta = BitConverter.ToInt32(pe, s + 20) - va;
                    root = rva + delta;
                }
            }
            byte[] group = root < 0 ? null : Resource(pe, root, delta, 14, index < 0 ? -index : -1, index);
            if (group == null)
                return null;
            int count = BitConverter.ToUInt16(group, 4), offset = 6 + 16 * count;
            byte[][] images = new byte[count][];
            MemoryStream ico = new MemoryStream();
            ico.Write(group, 0, 6);
            for (int i = 0; i < count; i++)
            {
                images[i] = Resource(pe, root, delta, 3, BitConverter.ToUInt16(group, 18 + 14 * i), 0);
                ico.Write(group, 6 + 14 * i, 8);
                ico.Write(BitConverter.GetBytes(images[i].Length), 0, 4);
                ico.Write(BitConverter.GetBytes(offset), 0, 4);
                offset += images[i].Length;
            }
            foreach (byte[] image in images)
                ico.Write(image, 0, image.Length);
            return ico.ToArray();
        }

        /// <summary>
        /// The data of the resource of a type with the given id, or the n-th when id is negative, in
        /// its first language; null when there is none.
        /// </summary>
        static byte[] Resource(byte[] pe, int root, int delta, int type, int id, int n)
        {
            int at = Entry(pe, root, 0, type, 0);
            at = at < 0 ? at : Entry(pe, root, at, id, n);
            at = at < 0 ? at : Entry(pe, root, at, -1, 0);
            if (at < 0)
                return null;
            byte[] data = new byte[BitConverter.ToInt32(pe, root + at + 4)];
            Array.Copy(pe, BitConverter.ToInt32(pe, root + at) + delta, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Where the resource directory at dir sends its entry with the given id, or its n-th when id
        /// is negative: an offset from the directory's root, or -1.
        /// </summary>
        static int Entry(byte[] pe, int root, int dir, int id, int n)
        {
            int count = BitConverter.ToUInt16(pe, root + dir + 12) + BitConverter.ToUInt16(pe, root + dir + 14);
            for (int i = 0; i < count; i++)
                if (id < 0 ? i == n : BitConverter.ToInt32(pe, root + dir + 16 + 8 * i) == id)
                    return BitConverter.ToInt32(pe, root + dir + 20 + 8 * i) & 0x7FFFFFFF;
            return -1;
        }

        // Under Mono a handle from Bitmap.GetHicon is a libgdiplus image of its own, which
        // Icon.FromHandle(...).Dispose() leaves alone; libgdiplus frees it.
        [DllImport("gdiplus.dll")]
        static extern int GdipDisposeImage(IntPtr image);

        public static bool DestroyIcon(IntPtr icon)
        {
            return icon != IntPtr.Zero && GdipDisposeImage(icon) == 0;
        }

        public static bool SHGetSpecialFolderPath(IntPtr owner, StringBuilder path, int folder, bool create)
        {
            switch (folder)
            {
                case 0x05: path.Append("\\My Documents"); return true;
                case 0x24: path.Append("\\Windows"); return true;
                case 0x26: path.Append("\\Program Files"); return true;
                default: return false;
            }
        }

        public static int SystemParametersInfo4Strings(uint action, uint param, StringBuilder value, uint winIni)
        {
            // SPI_GETPLATFORMTYPE
            if (action != 257)
                return 0;
            value.Append("PocketPC");
            return 1;
        }
        #endregion

        #region Wireless devices
        /// <summary>States of the phone, Bluetooth and Wi-Fi radios, by DeviceType code.</summary>
        static Dictionary<int, uint> radioStates = new Dictionary<int, uint>();
        static readonly string[][] radios = new string[][]
        {
            new string[] { "2", "Phone", "Phone" },
            new string[] { "3", "BTHUSB1", "Bluetooth" },
            new string[] { "1", "WLAN1", "Wi-Fi" },
        };

        static uint RadioState(int type)
        {
            uint s;
            return radioStates.TryGetValue(type, out s) ? s : (type == 2 ? 1u : 0u);
        }

        /// <summary>
        /// Hands a native list of RDD nodes, one per radio, linked through pNext.
        /// </summary>
        public static int GetWirelessDevices(ref IntPtr devices, int flags)
        {
            IntPtr next = IntPtr.Zero;
            lock (radioStates)
            {
                for (int i = radios.Length - 1; i >= 0; i--)
                {
                    RDD node = new RDD();
                    node.pNext = next;
                    node.DeviceType = int.Parse(radios[i][0]);
                    node.pszDeviceName = Marshal.StringToHGlobalUni(radios[i][1]);
                    node.pszDisplayName = Marshal.StringToHGlobalUni(radios[i][2]);
                    node.dwState = RadioState(node.DeviceType);
                    node.dwDesired = node.dwState;
                    IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(RDD)));
                    Marshal.StructureToPtr(node, p, false);
                    next = p;
                }
            }
            devices = next;
            return 0;
        }

        /// <summary>Changes the radio of the node given; non-zero when it is already in that state.</summary>
        public static int ChangeRadioState(IntPtr device, int state, SAVEACTION action)
        {
            RDD node = (RDD)Marshal.PtrToStructure(device, typeof(RDD));
            lock (radioStates)
            {
                if (RadioState(node.DeviceType) == (uint)state)
                    return 1;
                radioStates[node.DeviceType] = (uint)state;
            }
            return 0;
        }

        public static int FreeDevicesList(IntPtr devices)
        {
            while (devices != IntPtr.Zero)
            {
                RDD node = (RDD)Marshal.PtrToStructure(devices, typeof(RDD));
                Marshal.FreeHGlobal(node.pszDeviceName);
                Marshal.FreeHGlobal(node.pszDisplayName);
                Marshal.FreeHGlobal(devices);
                devices = node.pNext;
            }
            return 0;
        }

        /// <summary>Switches the power of the Wi-Fi adapter: D0 turns it on, D4 off.</summary>
        public static int SetDevicePower(string device, int flags, CEDEVICE_POWER_STATE state)
        {
            if (device == null || !device.EndsWith(radios[2][1]))
                return 2;
            lock (radioStates)
            {
                radioStates[1] = state == CEDEVICE_POWER_STATE.D0 ? 1u : state == CEDEVICE_POWER_STATE.D4 ? 0u : RadioState(1);
            }
            return 0;
        }
        #endregion
    }
}
