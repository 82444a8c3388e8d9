// Stand-in for the Windows Mobile device: the structures, enums and delegates that its system
// calls take. Only the members that the program uses are here.
using System;
using System.Runtime.InteropServices;

namespace BelteNo.Win32API
{
    public enum SM { CXSCREEN = 0, CYSCREEN = 1 }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct ProcessEntry32
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public uint th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
        public uint th32MemoryBase;
        public uint th32AccessKey;
    }

    public class ProcessInfo
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessID;
        public int dwThreadID;
    }

    public class SHELLEXECUTEEX
    {
        public uint cbSize;
        public uint fMask;
        public IntPtr hwnd;
        public IntPtr lpVerb;
        public IntPtr lpFile;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public int nShow;
        public IntPtr hInstApp;
        public IntPtr lpIDList;
        public IntPtr lpClass;
        public IntPtr hkeyClass;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr hProcess;
    }

    public class MSGQUEUEOPTIONS
    {
        public int dwSize = 20;
        public int dwFlags;
        public int dwMaxMessages;
        public int cbMaxMessage;
        public int bReadAccess;
    }

    [Flags]
    public enum PowerState
    {
        On = 0x00010000,
        Off = 0x00020000,
        /// <summary>A transition to a new system power state (PBT_TRANSITION).</summary>
        Set = 0x00000001,
    }

    public enum PowerEventType
    {
        SystemPowerState = 0x00000001,
    }

    /// <summary>
    /// A power broadcast in its raw form: Message, Flags, then the state name.
    /// </summary>
    public class POWER_BROADCAST
    {
        /// <summary>
        /// Only Message (offset 0) and Flags (offset 4) are read from these bytes. The device's
        /// POWER_BROADCAST also carries a Length field at offset 8 and the state name after it, but
        /// this stub gives no accessor for either.
        /// </summary>
        public byte[] Data;

        public POWER_BROADCAST(int size)
        {
            Data = new byte[size];
        }

        public PowerState Message
        {
            get { return (PowerState)BitConverter.ToInt32(Data, 0); }
        }

        public PowerState Flags
        {
            get { return (PowerState)BitConverter.ToInt32(Data, 4); }
        }
    }

    public struct NLED_SETTINGS_INFO
    {
        public int LedNum;
        public int OffOnBlink;
        public int OnOffBlink;
        public int TotalCycleTime;
        public int OnTime;
        public int OffTime;
        public int MetaCycleOn;
        public int MetaCycleOff;
    }

    public struct NLED_COUNT_INFO
    {
        public int cLeds;
    }

    public struct NLED_SUPPORTS_INFO
    {
        public int Lednum;
        public int lCycleAdjust;
        public bool fAdjustTotalCycleTime;
        public bool fAdjustOnTime;
        public bool fAdjustOffTime;
        public bool fMetaCycleOn;
        public bool fMetaCycleOff;
    }

    public delegate void REGISTRYNOTIFYCALLBACK(IntPtr hNotify, uint dwUserData, ref byte pData, uint cbData);

    public delegate int WindowProcCallback(IntPtr hwnd, uint msg, uint wParam, uint lParam);

    public enum SoundType { On = 0, File = 1, Vibrate = 2, None = 3 }

    public class SoundFileInfo
    {
        public string szPathName;
        public SoundType sstType;
    }

    public enum SoundEvent { All = 0, RingLine1, RingLine2, KnownCallerLine1, RoamingLine1, RingVoip, DefaultNotification = 6 }

    /// <summary>
    /// One node of the wireless device list; pNext links to the next node, zero at the end.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct RDD
    {
        public IntPtr pNext;
        public IntPtr pszDeviceName;
        public IntPtr pszDisplayName;
        public uint dwState;
        public uint dwDesired;
        public int DeviceType;
        public IntPtr pPrevious;
    }

    public enum SAVEACTION { DONT_SAVE = 0, PRE_SAVE = 1, POST_SAVE = 2, PERMANENT = 3 }

    public enum CEDEVICE_POWER_STATE { PwrDeviceUnspecified = -1, D0 = 0, D1 = 1, D2 = 2, D3 = 3, D4 = 4 }

    public enum DevicesPowerState { D0 = 0, D1 = 1, D2 = 2, D3 = 3, D4 = 4 }
}
