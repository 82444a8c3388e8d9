/*
 * Reads the fixed version block of a file through the Win32 version API and copies three 16-bit
 * fields into Major, Minor and Build. ToString formats them as, for example, 2.1 Build 300.
 */
using System;
using System.Runtime.InteropServices;

namespace BelteNo
{
	public class VersionInfo
	{
		public int Major = 0;
		public int Minor = 0;
		public int Build = 0;
		/// <summary>
		/// Returns false and leaves v unchanged when the file has no version data or a query fails.
		/// The unmanaged buffer is freed on each of those paths and before the fields are read.
		/// </summary>
		public static bool Get(string fileName, VersionInfo v)
		{
			byte[] buf;
			int VerInfoSize = 0;
			int VerHandle = 0;
			VerInfoSize = BelteNo.Win32API.Win32.GetFileVersionInfoSize(fileName, ref VerHandle);
			if (VerInfoSize > 0)
			{
				IntPtr pVerInfo = IntPtr.Zero;
				int dwDataSize = 0;
				IntPtr pVerBuf = Marshal.AllocHGlobal(VerInfoSize);
				
				if (Win32API.Win32.GetFileVersionInfo(fileName, VerHandle, VerInfoSize, pVerBuf))
				{
					if (Win32API.Win32.VerQueryValue(pVerBuf, "\\", ref pVerInfo, ref dwDataSize))
					{
						buf = new byte[dwDataSize];
						Marshal.Copy(pVerInfo, buf, 0, dwDataSize);
					}
					else
					{
						Marshal.FreeHGlobal(pVerBuf);
						return false;
					}
				}
				else
				{
					Marshal.FreeHGlobal(pVerBuf);
					return false;
				}
				Marshal.FreeHGlobal(pVerBuf);
				v.Major = BitConverter.ToUInt16(buf, 10);
				v.Minor = BitConverter.ToUInt16(buf, 8);
				v.Build = BitConverter.ToUInt16(buf, 14);
				return true;
			}
			return false;
		}
		public override string ToString()
		{
			return Major + "." + Minor + " Build " + Build;
		}
	}
}
