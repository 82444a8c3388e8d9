/*
 * Entry point of the today-screen process. Run without arguments, it only shows a message.
 * Otherwise it runs WInstaller.exe in a separate AppDomain when no widgets folder exists, deletes
 * leftover archives, and may hide a desktop child window. It then runs FEWidgetsTodayForm with the
 * native handle from the registry and shows the hidden window again after the form closes.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using BelteNo.Config;
using BelteNo;
using System.IO;
using System.Reflection;

namespace FEWidgetsToday
{
    static class Program
    {
        [MTAThread()]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                FMessageBox.Show("To run FEWidgets Lite as a Standalone application run FEWidgets.exe");
                return;
            }
            // Folder of the executing module; every other path in Main is built from it.
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            if (!Directory.Exists(path + "\\widgets"))
            {
                // ExecuteAssembly returns when the installer's entry point returns, and unloading
                // the domain then releases the assemblies it loaded.
                AppDomain ad = AppDomain.CreateDomain("ConfigDomain", null);
                ad.ExecuteAssembly(path + "\\WInstaller.exe", null, new string[] { "-initial_install" });
                AppDomain.Unload(ad);
            }
            // Only widgetsSmall.zip is tested, but both archives are deleted, and any error from
            // either delete is ignored.
            if (File.Exists(path + "\\widgetsSmall.zip"))
            {
                try
                {
                    File.Delete(path + "\\widgetsSmall.zip");
                    File.Delete(path + "\\widgetsBig.zip");
                }
                catch
                {
                }
            }
            string hideTray = MainConfigProvider.GetConfig("HideTray");
            bool Hide = false;
            // An empty setting counts as "true", so hiding is the default.
            if (hideTray == "" || hideTray == "true")
            {
                Hide = true;
                // Walks from the desktop to its first child and that child's first child, then
                // hides that window with ShowWindow 0 (SW_HIDE).
                IntPtr d = BelteNo.Win32API.Win32.GetDesktopWindow();
                IntPtr c = BelteNo.Win32API.Win32.GetWindow(d, BelteNo.Win32API.Win32.GW_CHILD);
                IntPtr e = BelteNo.Win32API.Win32.GetWindow(c, BelteNo.Win32API.Win32.GW_CHILD);
                BelteNo.Win32API.Win32.GetWindow(e, BelteNo.Win32API.Win32.GW_HWNDNEXT);
                BelteNo.Win32API.Win32.ShowWindow(e, 0);
            }

            IntPtr hWndNative = FindNativeHandle();
            FEWidgetsTodayForm f = new FEWidgetsTodayForm(hWndNative);
            Application.Run(f);
            f.Dispose();
            f.hook = null;

            // Finds the same window again and shows it with ShowWindow 9 (SW_RESTORE).
            if (Hide)
            {
                IntPtr d = BelteNo.Win32API.Win32.GetDesktopWindow();
                IntPtr c = BelteNo.Win32API.Win32.GetWindow(d, BelteNo.Win32API.Win32.GW_CHILD);
                IntPtr e = BelteNo.Win32API.Win32.GetWindow(c, BelteNo.Win32API.Win32.GW_CHILD);
                BelteNo.Win32API.Win32.GetWindow(e, BelteNo.Win32API.Win32.GW_HWNDNEXT);
                BelteNo.Win32API.Win32.ShowWindow(e, 9);
            }
        }

        /// <summary>
        /// Reads the NativeHandle value from HKLM\Software\FEWidgets as an int; the form sends its
        /// attach message to this window when the value is not zero.
        /// </summary>
        private static IntPtr FindNativeHandle()
        {
            RegistryKey rk = Registry.LocalMachine.OpenSubKey("Software\\FEWidgets");
            object o = rk.GetValue("NativeHandle");
            rk.Close();
            return new IntPtr((int)o);
        }
    }
}
