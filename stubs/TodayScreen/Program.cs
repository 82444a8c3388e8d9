// Stand-in for the native Today item (FEWidgetsTodayItem.dll) that the Today screen loads. As the
// Today item does, it writes HKLM\Software\FEWidgets (AppPath, NativeHandle) and starts
// FEWidgetsToday.exe with an argument as its own process; then it waits for it to end. Its
// NativeHandle is this process's id; the device stand-in answers message 1234 sent there with a
// form's handle by taking the form in and sending 1234 to it, as the Today item does.
// Usage: TodayScreen.exe [application folder]   (default: this program's folder)
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace TodayScreen
{
    static class Program
    {
        static int Main(string[] args)
        {
            string appPath = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            int nativeHandle = Process.GetCurrentProcess().Id;

            RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\FEWidgets");
            k.SetValue("AppPath", appPath);
            k.SetValue("NativeHandle", nativeHandle, RegistryValueKind.DWord);
            k.Flush();
            k.Close();

            Process today = Process.Start(new ProcessStartInfo(Path.Combine(appPath, "FEWidgetsToday.exe"), nativeHandle.ToString()) { UseShellExecute = false });
            today.WaitForExit();
            return today.ExitCode;
        }
    }
}
