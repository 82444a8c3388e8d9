using System;
using System.Text;
using BelteNo.Win32API;

namespace Platform
{
    /// <summary>
    /// Contains routines that P/Invoke into the operating system.
    /// </summary>
    internal class PInvoke
    {
        /// <summary>
        /// Returns a string indicating what type of Platform the device is.
        /// </summary>
        /// <returns>
        /// Returns the string "PocketPC", "SmartPhone", or "Unknown".
        /// </returns>
        public static string GetPlatformType()
        {
            // Capacity 50 limits the length of the platform name the call can write back.
            StringBuilder sb = new StringBuilder(50);

            // A zero result means the call failed, so the method throws and does not return an
            // empty name.
            if (Win32.SystemParametersInfo4Strings(257, (uint)sb.Capacity, sb, 0) == 0)
                throw (new System.Exception("Error getting platform type."));
            else
                return sb.ToString();
        }
    }
}
