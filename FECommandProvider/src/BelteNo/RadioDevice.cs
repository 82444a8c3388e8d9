/*
 * Wraps one radio, holding its name, display name, on/off status and kind, all set by the internal
 * constructor from raw integers. ChangeState asks the manager for the native linked list of device
 * records. It walks that list to the first record whose kind equals this object's type and passes
 * that node's address to the native state-change call. Problems come back as a returned string
 * rather than an exception, and the list is freed in a finally block.
 */
using System;
using System.Runtime.InteropServices;
using BelteNo.Win32API;

namespace BelteNo
{
    #region Enums

    /// <summary>
    /// Status
    /// </summary>
    public enum Status
    {
        Disabled = 0,
        Enabled = 1,
        Unknown = 2
    }

    /// <summary>
    /// RadioDevice types 
    /// </summary>
    public enum DeviceType
    {
        Phone = 2,
        Bluetooth = 3,
        WiFi = 1,
        Unknown = 4
    }

    #endregion

    /// <summary>
    /// Summary description for RadioDevice.
    /// </summary>
    public class RadioDevice : IDisposable
    {
        #region Private variables

        private RadioDeviceManager _manager;
        private string _deviceName;
        private string _displayName;
        private Status _status;
        private DeviceType _type;

        #endregion

        #region Public Properties

        /// <summary>
        /// RadioDevice Name
        /// </summary>
        public string DeviceName
        {
            get { return _deviceName; }
            internal set { _deviceName = value; }
        }

        /// <summary>
        /// RadioDevice DisplayName
        /// </summary>
        public string DisplayName
        {
            get { return _displayName; }
            internal set { _displayName = value; }
        }

        /// <summary>
        /// RadioDevice Status
        /// </summary>
        public Status Status
        {
            get { return _status; }
            internal set { _status = value; }
        }

        /// <summary>
        /// RadioDevice Type
        /// </summary>
        public DeviceType Type
        {
            get { return _type; }
            internal set { _type = value; }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="manager">Manager</param>
        /// <param name="deviceName">DeviceName</param>
        /// <param name="displayName">DisplayName</param>
        /// <param name="status">Status</param>
        /// <param name="type">Type</param>
        internal RadioDevice(RadioDeviceManager manager, string deviceName, string displayName, int status, int type)
        {
            _manager = manager;
            _deviceName = deviceName;
            _displayName = displayName;
            // Only 1 gives Enabled and 0 gives Disabled; any other value, e.g. 5, gives Unknown.
            _status = status == 1 ? Status.Enabled : status == 0 ? Status.Disabled : Status.Unknown;
            // Codes follow the DeviceType values, so 1 gives WiFi, 2 Phone and 3 Bluetooth; any
            // other code, e.g. 0, gives Unknown.
            switch (type)
            {
                case (int) DeviceType.WiFi :
                    _type = DeviceType.WiFi;
                    break;
                case (int) DeviceType.Phone :
                    _type = DeviceType.Phone;
                    break;
                case (int) DeviceType.Bluetooth :
                    _type = DeviceType.Bluetooth;
                    break;
                default :
                    _type = DeviceType.Unknown;
                    break;

            }
        }
        
        #endregion

        #region Public Methods

        /// <summary>
        /// ChangeState 
        /// </summary>
        /// <param name="enable">Enable or Disable</param>
        /// <returns>String</returns>
        public string ChangeState(bool enable)
        {
            string s = "";
            IntPtr list = new IntPtr();
            try
            {
                // Returns the head record by value and its native address through list, which the
                // finally block frees.
                RDD rdd = _manager.GetDevices(out list);
                RDD? retVal = rdd;
                // pNext always holds the native address of the record in retVal, so the native
                // call gets the matching node itself.
                IntPtr pNext = list;
                while (retVal.HasValue)
                {
                    // Only the first record of this type is changed; if none matches, the walk
                    // ends and "" is returned.
                    if (retVal.Value.DeviceType == (int) _type)
                    {
                        // The Status values double as native codes: enabling sends 1, disabling
                        // sends 0, and the change is saved permanently.
                        int result = Win32.ChangeRadioState(pNext,
                                                             enable ? (int) Status.Enabled : (int) Status.Disabled,
                                                             SAVEACTION.PERMANENT);
                        // A result of 0 leaves s empty, so "" means success.
                        if (result == 0)
                        {
                            break;
                        }
                        s = "Device already in desired state or error while changing state!";
                        break;
                    }
                    // Advancing moves pNext and retVal to the next node together; a zero link
                    // clears retVal and ends the loop.
                    if (retVal.Value.pNext != IntPtr.Zero)
                    {
                        pNext = retVal.Value.pNext;
                        retVal = (RDD?) Marshal.PtrToStructure(retVal.Value.pNext, typeof (RDD));
                        continue;
                    }
                    else
                    {
                        retVal = null;
                        continue;
                    }
                }

            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (list != IntPtr.Zero)
                {
                    Win32.FreeDevicesList(list);
                }
            }
            return s;
        }

        /// <summary>
        /// Free resources
        /// </summary>
        public void Dispose()
        {
            // After this, ChangeState's call through the null manager throws inside its try and
            // the exception message is returned.
            _manager = null;
        }

        #endregion
    }
}
