// Stand-in for the device's State and Notification Broker (Microsoft.WindowsMobile.Status).
// A state is a registry value, watched by polling; Changed is raised with the new value.
// Each SystemProperty is read from the registry value that holds it on the device:
//   PhoneSignalStrength   HKLM\System\State\Phone           Signal Strength Raw
//   PhoneMissedCalls      HKLM\System\State\Phone           Missed Call Count
//   PhoneOperatorName     HKLM\System\State\Phone           Current Operator Name
//   PowerBatteryStrength  HKLM\System\State\Battery         Main
//   MessagingSmsUnread    HKCU\System\State\Messages\sms\Unread   Count
//   OwnerName             HKCU\ControlPanel\Owner           Name
//   DisplayRotation       HKLM\System\GDI\Rotation          Angle
//   TasksActive           HKCU\System\State\Tasks           Active
using System;
using BelteNo.Win32API;

namespace Microsoft.WindowsMobile.Status
{
    public enum SystemProperty
    {
        PhoneSignalStrength,
        PhoneMissedCalls,
        PhoneOperatorName,
        PowerBatteryStrength,
        MessagingSmsUnread,
        OwnerName,
        DisplayRotation,
        TasksActive,
    }

    public class ChangeEventArgs : EventArgs
    {
        object newValue;

        public ChangeEventArgs(object newValue)
        {
            this.newValue = newValue;
        }

        public object NewValue
        {
            get { return newValue; }
        }
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs args);

    public abstract class StateBase : IDisposable
    {
        RegistryWatch watch;

        public event ChangeEventHandler Changed;

        protected void Watch(string key, string valueName)
        {
            watch = new RegistryWatch(key, valueName, delegate(object value)
            {
                ChangeEventHandler h = Changed;
                if (h != null)
                    h(this, new ChangeEventArgs(value));
            });
        }

        public void Dispose()
        {
            if (watch != null)
                watch.Dispose();
            watch = null;
        }
    }

    public class RegistryState : StateBase
    {
        string key;
        string valueName;

        /// <summary>Key is a full path, for instance "HKEY_CURRENT_USER\Software\X".</summary>
        public RegistryState(string key, string valueName, bool trackStateInRegistry)
        {
            this.key = key;
            this.valueName = valueName;
            Watch(key, valueName);
        }

        public string Key
        {
            get { return key; }
        }

        public string ValueName
        {
            get { return valueName; }
        }
    }

    public class SystemState : StateBase
    {
        static readonly string[][] places = new string[][]
        {
            new string[] { @"HKEY_LOCAL_MACHINE\System\State\Phone", "Signal Strength Raw" },
            new string[] { @"HKEY_LOCAL_MACHINE\System\State\Phone", "Missed Call Count" },
            new string[] { @"HKEY_LOCAL_MACHINE\System\State\Phone", "Current Operator Name" },
            new string[] { @"HKEY_LOCAL_MACHINE\System\State\Battery", "Main" },
            new string[] { @"HKEY_CURRENT_USER\System\State\Messages\sms\Unread", "Count" },
            new string[] { @"HKEY_CURRENT_USER\ControlPanel\Owner", "Name" },
            new string[] { @"HKEY_LOCAL_MACHINE\System\GDI\Rotation", "Angle" },
            new string[] { @"HKEY_CURRENT_USER\System\State\Tasks", "Active" },
        };

        SystemProperty property;

        public SystemState(SystemProperty property, bool trackStateInRegistry)
        {
            this.property = property;
            string[] place = places[(int)property];
            Watch(place[0], place[1]);
        }

        public SystemProperty Property
        {
            get { return property; }
        }

        public static object GetValue(SystemProperty property)
        {
            string[] place = places[(int)property];
            return DeviceRegistry.Read(place[0], place[1]);
        }
    }
}
