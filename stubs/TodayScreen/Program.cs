// Stand-in for the Today screen with the native Today item (FEWidgetsTodayItem.dll) it loads. As
// the Today item does, it writes HKLM\Software\FEWidgets (AppPath, NativeHandle) and starts
// FEWidgetsToday.exe with an argument as its own process; then it waits for it to end. Its
// NativeHandle is this process's id; the device stand-in answers message 1234 sent there with a
// form's handle by taking the form in and sending 1234 to it, as the Today item does.
// The item is listed in HKLM\Software\Microsoft\Today\Items\FEWidgets (Enabled 1, DLL
// FEWidgetsTodayItem.dll). The refresh message can't reach this process, so a change of DLL is
// taken as the refresh: while DLL is blank the item is unloaded (the device stand-in closes the
// form it took in, and FEWidgetsToday ends); when it is set again, FEWidgetsToday.exe is started
// again. This program ends when FEWidgetsToday ends while the item is loaded.
// Usage: TodayScreen.exe [application folder]   (default: this program's folder)
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BelteNo.Win32API;
using Microsoft.Win32;

namespace TodayScreen
{
    static class Program
    {
        const string Item = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Today\Items\FEWidgets";

        static int Main(string[] args)
        {
            string appPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            int nativeHandle = Process.GetCurrentProcess().Id;

            RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\FEWidgets");
            k.SetValue("AppPath", appPath);
            k.SetValue("NativeHandle", nativeHandle, RegistryValueKind.DWord);
            k.Flush();
            k.Close();
            k = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Today\Items\FEWidgets");
            k.SetValue("Enabled", 1, RegistryValueKind.DWord);
            k.SetValue("DLL", "FEWidgetsTodayItem.dll");
            k.Flush();
            k.Close();
            DeviceRegistry.Read(Item, "DLL"); // from here on, what another process writes is read

            while (true)
            {
                Process today = Process.Start(new ProcessStartInfo(Path.Combine(appPath, "FEWidgetsToday.exe"), nativeHandle.ToString()) { UseShellExecute = false });
                today.WaitForExit();
                if ((string)DeviceRegistry.Read(Item, "DLL") != "")
                    return today.ExitCode;
                while ((string)DeviceRegistry.Read(Item, "DLL") == "")
                    Thread.Sleep(RegistryWatch.Interval);
            }
        }
    }
}
