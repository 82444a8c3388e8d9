using System;
using System.Runtime.InteropServices;
using BelteNo.Win32API;

namespace BelteNo
{
    /// <summary>
    /// Finds the phone, Bluetooth and Wi-Fi radios in the device's wireless-device list. Each
    /// device property reads the list anew, so its Status is the state at that moment.
    /// </summary>
    public class RadioDeviceManager : IDisposable
    {
        /// <summary>
        /// Wi-Fi adapters take their power through this device class prefix.
        /// </summary>
        const string WiFiPowerClass = "{98C5250D-C29A-4985-AE5F-AFE5367E5006}\\";
        const int POWER_NAME = 1;

        public RadioDevice PhoneDevice
        {
            get { return Find(DeviceType.Phone); }
        }

        public RadioDevice BluetoothDevice
        {
            get { return Find(DeviceType.Bluetooth); }
        }

        public RadioDevice WiFiDevice
        {
            get { return Find(DeviceType.WiFi); }
        }

        /// <summary>
        /// Hands out the native list in list, which the caller frees with FreeDevicesList, and
        /// returns its first node.
        /// </summary>
        public RDD GetDevices(out IntPtr list)
        {
            list = IntPtr.Zero;
            if (Win32.GetWirelessDevices(ref list, 0) != 0 || list == IntPtr.Zero)
                throw new Exception("Could not read the wireless devices");
            return (RDD)Marshal.PtrToStructure(list, typeof(RDD));
        }

        /// <summary>
        /// Null when the device has no radio of that type.
        /// </summary>
        private RadioDevice Find(DeviceType type)
        {
            IntPtr list;
            RDD node = GetDevices(out list);
            try
            {
                while (true)
                {
                    if (node.DeviceType == (int)type)
                        return new RadioDevice(this, Marshal.PtrToStringUni(node.pszDeviceName), Marshal.PtrToStringUni(node.pszDisplayName), (int)node.dwState, node.DeviceType);
                    if (node.pNext == IntPtr.Zero)
                        return null;
                    node = (RDD)Marshal.PtrToStructure(node.pNext, typeof(RDD));
                }
            }
            finally
            {
                Win32.FreeDevicesList(list);
            }
        }

        public void WiFiToggle(string deviceName, CEDEVICE_POWER_STATE state)
        {
            Win32.SetDevicePower(WiFiPowerClass + deviceName, POWER_NAME, state);
        }

        public void Dispose()
        {
        }
    }
}
