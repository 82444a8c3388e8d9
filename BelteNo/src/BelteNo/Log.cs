/*
 * Appends lines tagged with the managed thread ID to log.txt under the application path, only
 * while the static WriteLog switch is on.
 */
using System;
using System.Threading;
using System.IO;

namespace BelteNo
{
    public class Log
    {
        public static bool WriteLog = false;

        static Object Synch = new Object();

        public static void Write(string s)
        {
            lock (Synch)
            {
                // Any failure to open or write the file is swallowed, so logging never throws to
                // callers.
                try
                {
                    if (WriteLog)
                    {
                        StreamWriter sw = File.AppendText(Config.ConfigProvider.AppPath + "\\log.txt");
                        sw.WriteLine(Thread.CurrentThread.ManagedThreadId.ToString() + ": " + s);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
