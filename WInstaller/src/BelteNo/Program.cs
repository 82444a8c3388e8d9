/*
 * Command-line entry point of the installer helper: the first argument picks a mode and Main runs
 * it, doing nothing when no argument pattern matches. Configurator modes load the command
 * providers, get the widget's configurator through WidgetInstaller and call it. Install and
 * uninstall modes run their forms, and the initial install unpacks a widget archive chosen by
 * screen width and creates default layouts. ActionPrep.PrepareAction wraps a task so it runs while
 * the main application is closed: it unloads the Today item, waits for the application's processes
 * to exit, runs the task, then restores the item and may start the application again.
 */
using System;
using System.Windows.Forms;
using Ionic.Zip;
using System.IO;
using System.Reflection;
using BelteNo.Plugins.Interfaces;
using BelteNo.Plugins;
using BelteNo.Config;
using Microsoft.WindowsCE.Forms;
using Message = Microsoft.WindowsCE.Forms.Message;
using Microsoft.Win32;
using BelteNo.Win32API;
using WInstaller;
namespace BelteNo
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread]
        private static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                // Two arguments: -confup, -confun or -conf with a quoted widget ID, -uninstall
                // with an ID, or -install -open.
                if (args.Length == 2)
                {
                    if (args[0] == "-confup" || args[0] == "-confun" || args[0] == "-conf")
                    {
                        Cursor.Current = Cursors.WaitCursor;
                        Cursor.Show();
                        // The providers listed in cmd_providers.xml are loaded before the
                        // configurator is created and disposed of after it returns.
                        CommandsContainer cmdc = new CommandsContainer(null,ConfigProvider.AppPath,null);
                        cmdc.Load(ConfigProvider.AppPath + "\\cmd_providers.xml", ConfigProvider.AppPath);
                        Cursor.Hide();
                        // args[1] carries the ID wrapped in one character at each end, e.g. "abc"
                        // with its quotes becomes abc, so it must be at least two characters long.
                        IConfigurator c= WidgetInstaller.GetConfigurator(args[1].Substring(1, args[1].Length - 2));                        
                        if (args[0] == "-conf")
                        {
                            c.Open(ConfigProvider.AppPath);
                        }
                        else
                        {
                            // -confup, which InstallWidget sends when replacing a widget, passes
                            // true; -confun passes false.
                            c.Uninstalling(args[0] == "-confup");
                        }
                        cmdc.Dispose();
                        cmdc = null;
                    }
                    else if (args[0] == "-uninstall")
                    {
                        // The second constructor argument is false here; the three-argument form
                        // sets it from a trailing -open.
                        Uninstall u = new Uninstall(args[1], false);
                        Application.Run(u);
                        u.Dispose();
                    }
                    else if (args[0] == "-install" && args[1] == "-open")
                    {
                        // OpenApp makes PrepareAction start the application again once the import
                        // finishes.
                        WidgetImport import = new WidgetImport();
                        import.OpenApp = true;
                        Application.Run(import);
                    }
                }
                else if (args.Length == 1)
                {
                    if (args[0] == "-install")
                    {
                        WidgetImport import = new WidgetImport();
                        import.OpenApp = false;
                        Application.Run(import);
                    }
                    else if (args[0] == "-initial_install")
                    {
                        string AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                        int metric = Win32.GetSystemMetrics(SM.CXSCREEN);
                        //Copy Files
                        string zipToUnpack = "\\widgetsSmall.zip";
                        // Screens wider than 420 pixels get widgetsBig.zip and others
                        // widgetsSmall.zip; e.g. a 480-pixel screen picks the big archive.
                        if (metric > 420)
                        {
                            zipToUnpack = "\\widgetsBig.zip";
                        }
                        ZipFile z = null;
                        try
                        {
                            z = ZipFile.Read(AppPath + zipToUnpack);
                            // Extracts straight into the application folder, overwriting files; a
                            // read or extract failure disposes of the archive, shows a message and
                            // still goes on to the layouts.
                            z.ExtractAll(AppPath, ExtractExistingFileAction.OverwriteSilently);
                            z.Dispose();
                        }
                        catch
                        {
                            if (z != null)
                            {
                                z.Dispose();
                            }
                            FMessageBox.Show("Error reading " + zipToUnpack);
                        }

                        //If layouts don't exist, create them.
                        if (!File.Exists(AppPath + "\\layouts\\l[0]0.xml") &&
                            !File.Exists(AppPath + "\\layouts\\l[0]1.xml"))
                        {
                            // Layouts are made only when neither file exists; one layout object is
                            // saved twice, first as l[0]0 with BackL.jpg, then renamed l[0]1 with
                            // Back.jpg.
                            WidgetsLayout layout;
                            layout = new WidgetsLayout("l[0]0");
                            layout.BackgroundFile = AppPath + "\\images\\BackL.jpg";
                            layout.Name = "l[0]0";
                            layout.Preserve(AppPath);
                                
                            layout.BackgroundFile = AppPath + "\\images\\Back.jpg";
                            layout.Name = "l[0]1";
                            layout.Preserve(AppPath);
                        }
                   }
                }
                else if(args.Length==3)
                {
                    if (args[0] == "-uninstall")
                    {
                        Uninstall u = new Uninstall(args[1], args[2] == "-open");
                        Application.Run(u);
                        u.Dispose();
                    }
                }
            }
        }
    }
    #region ActionPrep
    /// <summary>
    /// The task PrepareAction runs once the application has closed; its bool result is not read
    /// there.
    /// </summary>
    public delegate bool DoActionEventHandler();
    public class ActionPrep // Prepares and executes a task, close current configuration and so on.
    {
        /// <summary>
        /// Order matters: the Today item is unloaded before the wait, the task runs only once
        /// neither process is found, and the DLL value is written back afterwards.
        /// </summary>
        public static void PrepareAction(bool open,DoActionEventHandler DoAction)
        {
            bool hide = false;
            RegistryKey todayItem;
            todayItem = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Today\\Items\\FEWidgets", true);
            if (todayItem != null)
            {
                // Only an item whose Enabled value is non-zero (0 when the value is absent) is
                // unloaded, by blanking its DLL value.
                hide = (int)todayItem.GetValue("Enabled", 0) != 0;
                if (hide)
                {
                    todayItem.SetValue("DLL", "");
                }
                todayItem.Close();
            }
            //if the today item is loaded, refresh it.
            if (hide)
            {
                // Sent only when the item was enabled, once after the DLL value is blanked and
                // again after it is restored.
                Message msg = new Message();
                msg.HWnd = Win32.GetDesktopWindow();
                msg.Msg = Win32.WM_ACTIVATE;
                msg.WParam = new IntPtr(242);
                msg.LParam = IntPtr.Zero;
                MessageWindow.SendMessage(ref msg);
            }
            string[] exeNames = new string[2];
			exeNames[0] = "FEWidgets.exe";
			exeNames[1] = "FEWidgetsToday.exe";
            //Check if the application is still running.
            int tm = Environment.TickCount;
            bool running=false;
            bool timedOut=false;
            do
            {
                running = isExeRunning(exeNames);
                if ((Environment.TickCount - tm) > 120000)
                {
                    FMessageBox.Show("Could not close FEWidgets.exe.");
                    Application.Exit();
                    // On timeout DoAction and the open are skipped, but the DLL value is still
                    // restored below.
                    timedOut = true;
                    break;
                }
                System.Threading.Thread.Sleep(1000);
            } while (running);
            if (!timedOut)
                DoAction();
            todayItem = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Today\\Items\\FEWidgets", true);
            if (todayItem != null)
            {
                // Written back whenever the key exists, even if it was not blanked above.
                todayItem.SetValue("DLL", "FEWidgetsTodayItem.dll");
                todayItem.Close();
            }
            //if the today item is loaded, refresh it again.
            if (hide)
            {
                Message msg = new Message();
                msg.HWnd = Win32.GetDesktopWindow();
                msg.Msg = Win32.WM_ACTIVATE;
                msg.WParam = new IntPtr(242);
                msg.LParam = IntPtr.Zero;
                MessageWindow.SendMessage(ref msg);
            }
            if (open && !timedOut)
            {
                ProcessStarter.CreateProcess(ConfigProvider.AppPath + "\\FEWidgets.exe", "", null,false);
            }
        }
        /// <summary>
        /// True if a running process's executable name equals one of ExeNames exactly, compared
        /// case-sensitively; false also when the snapshot cannot be taken. The snapshot handle is
        /// closed on both return paths.
        /// </summary>
        public static bool isExeRunning(string[] ExeNames)
        {
            ProcessEntry32 procEntry = new ProcessEntry32();
            // dwSize must hold the structure size before Process32First is called, or the walk
            // fails.
            procEntry.dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(procEntry);

            const uint SnapshotFlags = 0x40000002;
            int hSnapshot = Win32.CreateToolhelp32Snapshot(SnapshotFlags, 0);

            if (hSnapshot != Win32.INVALID_HANDLE_VALUE)
            {
                bool ret = Win32.Process32First(hSnapshot, ref procEntry);
                while (ret)
                {
                    for (int i = 0; i < ExeNames.Length; i++)
                    {
                        if (ExeNames[i] == procEntry.szExeFile)
                        {
                            Win32.CloseToolhelp32Snapshot(hSnapshot);
                            return true;
                        }
                    }
                    ret = Win32.Process32Next(hSnapshot, ref procEntry);
                }
                Win32.CloseToolhelp32Snapshot(hSnapshot);
            }
            return false;
        }
    }
    #endregion
}
