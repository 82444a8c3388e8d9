/*
 * Drives an external S2P player from outside its process. Commands are posted as WM_COMMAND
 * messages to the window titled "S2P", and player state is read from values under
 * HKCU\Software\A_C\S2P. Play and Pause start the player through Open when no such window exists,
 * while Next and Prev are dropped in that case. The executable location found by Open is cached in
 * a static field shared by all callers, and the command methods serialize on one lock object.
 */
using System;
using System.Text;
using System.IO;
using BelteNo.Win32API;
using Microsoft.WindowsCE.Forms;
using Microsoft.Win32;

namespace FECommandProvider
{
    /// <summary>
    /// S2Pに対する通常コマンド送信/取得クラス
    /// </summary>
    public class S2PControl
    {
        /// <summary>
        /// Shell folder ID for Program Files, passed to SHGetSpecialFolderPath in Open.
        /// </summary>
        const int CSIDL_PROGRAM_FILES = 38;

        static object SyncRoot = new object();
        /// <summary>
        /// Null means not searched yet; an empty string means the search failed, so the message box
        /// shows once and later Open calls do nothing.
        /// </summary>
        static string S2PPath = null;

        /// <summary>
        /// 再生する
        /// </summary>
        public static void Play()
        {
            lock (SyncRoot)
            {
                // Command ID 301 is the same one Pause sends; a false result means no S2P window
                // exists, so the player is started instead.
                if (SendMsg(301) == false)
                {
                    Open();
                }
            }
        }

        /// <summary>
        /// メディアを停止する
        /// </summary>
        public static void Pause()
        {
            lock (SyncRoot)
            {
                if (SendMsg(301) == false)
                {
                    Open();
                }
            }
        }

        /// <summary>
        /// 次のトラックを再生する
        /// </summary>
        public static void Next()
        {
            lock (SyncRoot)
            {
                // Ignored when S2P isn't running: nothing is launched here.
                SendMsg(302);
            }
        }

        /// <summary>
        /// 前のトラックを再生する
        /// </summary>
        public static void Prev()
        {
            lock (SyncRoot)
            {
                SendMsg(303);
            }
        }

        /// <summary>
        /// S2P実行ファイルを開く
        /// </summary>
        public static void Open()
        {
            // Search order is Program Files\S2P\s2p.exe, then \Windows\s2p.lnk, then s2p.lnk
            // beside this application; the first existing path is kept.
            if (S2PPath == null)
            {
                StringBuilder sb = new StringBuilder(256);
                Win32.SHGetSpecialFolderPath(IntPtr.Zero, sb, CSIDL_PROGRAM_FILES, false);
                string path;

                path = sb.ToString() + @"\S2P\s2p.exe";
                if (File.Exists(path))
                {
                    S2PPath = path;
                }
                else
                {
                    path = @"\Windows\s2p.lnk";
                    if (File.Exists(path))
                    {
                        S2PPath = path;
                    }
                    else
                    {
                        path = BelteNo.Config.ConfigProvider.AppPath + @"\s2p.lnk";
                        if (File.Exists(path))
                        {
                            S2PPath = path;
                        }
                        else
                        {
                            BelteNo.FMessageBox.Show("Cannot find S2P application.");
                            S2PPath = "";
                        }
                    }
                }
            }

            // Runs on every Open call once a path is known, even when S2P is already running.
            if (S2PPath != "")
            {
                BelteNo.Log.Write("Executing " + S2PPath);
                BelteNo.ProcessStarter.Execute(S2PPath, "");
                BelteNo.Log.Write("Finished Command");
            }
        }

        /// <summary>
        /// S2P側へメッセージを送る
        /// </summary>
        static bool SendMsg(int num)
        {
            // Matches a top-level window by exact title only; the class name is not checked.
            IntPtr handle = Win32.FindWindow(null, "S2P");
            if (handle != IntPtr.Zero)
            {
                Message msg = new Message();
                msg.HWnd = handle;
                // 273 is WM_COMMAND, with the command ID carried in WParam. PostMessage queues it
                // without waiting, so true only means a window was found, not that the command
                // ran.
                msg.Msg = 273;
                msg.WParam = new IntPtr(num);
                msg.LParam = IntPtr.Zero;
                MessageWindow.PostMessage(ref msg);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 再生中か
        /// </summary>
        public static bool IsPlaying()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\A_C\S2P", false);
            bool val = false;
            if (key != null)
            {
                // A Status of 0 counts as playing, and a missing value defaults to 0, so a key
                // without Status reports playing; a missing key reports false.
                val = (int)key.GetValue("Status", 0) == 0;
                key.Close();
            }
            return val;
        }

        /// <summary>
        /// 今再生中のタイトル
        /// </summary>
        public static string CurrentTitle()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\A_C\S2P", false);
            string val = "";
            if (key != null)
            {
                // A missing key or value yields an empty string.
                val = (string)key.GetValue("CurrentTitle", "");
                key.Close();
            }
            return val;
        }

        /// <summary>
        /// 今再生中のアルバム
        /// </summary>
        public static string CurrentAlbum()
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\A_C\S2P", false);
            string val = "";
            if (key != null)
            {
                val = (string)key.GetValue("CurrentAlbum", "");
                key.Close();
            }
            return val;
        }
    }
}
