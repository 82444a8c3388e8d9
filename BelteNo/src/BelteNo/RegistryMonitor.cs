/*
 * Watches one registry value through a native change-notification callback and raises Changed with
 * the value read again through the .NET registry API. The constructor registers the notification
 * and keeps its handle; Dispose closes it. One RegistryChangedEventArgs instance is filled in each
 * time and passed to every raise.
 */
using System;
using Microsoft.Win32;
using BelteNo.Win32API;

namespace BelteNo
{
    public class RegistryMonitor : IDisposable
    {
        /// <summary>
        /// Kept in a field so the delegate given to native code stays reachable for as long as the
        /// monitor does.
        /// </summary>
        public BelteNo.Win32API.REGISTRYNOTIFYCALLBACK Callback;
        private RegistryChangedEvent _Changed;

        IntPtr _hNotify = IntPtr.Zero;
        /// <summary>
        /// Reused for every notification; only Value changes after construction.
        /// </summary>
        RegistryChangedEventArgs arg = new RegistryChangedEventArgs();

        public RegistryMonitor(int rootKey, string key, string valueName)
        {
            Callback = new BelteNo.Win32API.REGISTRYNOTIFYCALLBACK(RegistryChanged);
            arg.RootKey = rootKey;
            arg.Key = key;
            arg.ValueName = valueName;
            arg.Value = null;
            // rootKey is passed as the native root handle and also decides which root name
            // RegistryChanged reads from.
            Win32.CERegistryNotifyCallback(new IntPtr(rootKey), key, valueName, Callback, 0, IntPtr.Zero, ref _hNotify);
        }

        public event RegistryChangedEvent Changed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _Changed += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _Changed -= value; }
        }

        /// <summary>
        /// Reads the current value under the root matching RootKey. For a root other than the three
        /// handled, Value keeps its previous content, null at first.
        /// </summary>
        public void RegistryChanged(IntPtr hNotify, uint dwUserData, ref byte pData, uint cbData)
        {
            if (_Changed != null)
            {
                switch (arg.RootKey)
                {
                    case RegistryRoot.HKEY_CLASSES_ROOT:
                        arg.Value = Microsoft.Win32.Registry.GetValue("HKEY_CLASSES_ROOT\\" + arg.Key, arg.ValueName, null);
                        break;
                    case RegistryRoot.HKEY_CURRENT_USER:
                        arg.Value = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\" + arg.Key, arg.ValueName, null);
                        break;
                    case RegistryRoot.HKEY_LOCAL_MACHINE:
                        arg.Value = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\" + arg.Key, arg.ValueName, null);
                        break;
                }
                _Changed(this, arg);
            }
        }

        /// <summary>
        /// Closes the notification only when registration produced a handle.
        /// </summary>
        public void Dispose()
        {
            if (_hNotify != IntPtr.Zero)
                Win32.RegistryCloseNotification(_hNotify);
        }
    }

    public class RegistryChangedEventArgs : EventArgs
    {
        public RegistryChangedEventArgs()
        {
        }

        public object Value;
        public string Key;
        public string ValueName;
        public int RootKey;
    }

    public class RegistryRoot
    {
        public const int HKEY_CLASSES_ROOT = unchecked((int)0x80000000);
        public const int HKEY_CURRENT_USER = unchecked((int)0x80000001);
        public const int HKEY_LOCAL_MACHINE = unchecked((int)0x80000002);
    }
}
