using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using BelteNo.Win32API;
using Microsoft.Win32;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>
    /// DELETE_FILE, EXTRACT_ICON and CONTACT_IMG's saves, S2P_STATUS and S2P_COMMAND. The movie
    /// names files as the device does: the application folder, then backslashes.
    /// </summary>
    public class ProviderFileTests : IDisposable
    {
        readonly string dir = Path.Combine(Surface.AppPath, "provider" + Guid.NewGuid().ToString("N"));
        readonly string device;
        readonly string outside = Path.Combine(Path.GetTempPath(), "provider" + Guid.NewGuid().ToString("N") + ".txt");
        readonly string beside = Surface.AppPath + "-provider.txt";
        const string Player = @"HKEY_CURRENT_USER\Software\A_C\S2P";
        readonly bool hadPlayer = Registry.CurrentUser.OpenSubKey(@"Software\A_C") != null;
        readonly object status = Registry.GetValue(Player, "Status", null), title = Registry.GetValue(Player, "CurrentTitle", null);

        public ProviderFileTests()
        {
            Directory.CreateDirectory(dir);
            device = Surface.AppPath + "\\" + Path.GetFileName(dir) + "\\";
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
            File.Delete(outside);
            File.Delete(beside);
            File.Delete(Path.Combine(Surface.AppPath, "s2p.lnk"));
            if (!hadPlayer)
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\A_C", false);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\A_C\S2P", true))
                if (k != null)
                    foreach (KeyValuePair<string, object> v in new Dictionary<string, object> { { "Status", status }, { "CurrentTitle", title } })
                        if (v.Value == null)
                            k.DeleteValue(v.Key, false);
                        else
                            k.SetValue(v.Key, v.Value);
        }

        static Size JpegSize(string file, Color pixel)
        {
            using (FileStream f = File.OpenRead(file))
            using (Bitmap b = new Bitmap(f))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, b.RawFormat.Guid);
                Color c = b.GetPixel(b.Width / 2, b.Height / 2);
                Assert.True(Math.Abs(c.R - pixel.R) < 8 && Math.Abs(c.G - pixel.G) < 8 && Math.Abs(c.B - pixel.B) < 8);
                return b.Size;
            }
        }

        [Fact]
        public void DeleteFileDeletesOnlyInsideTheApplicationFolder()
        {
            foreach (string f in new[] { "a.txt", "b.txt" })
                File.WriteAllText(Path.Combine(dir, f), f);
            File.WriteAllText(outside, "outside");
            File.WriteAllText(beside, "beside");
            using (Surface s = ProviderRun.Run("DELETE_FILE " + device + "a.txt", "DELETE_FILE " + outside,
                "DELETE_FILE " + device + "..\\" + Path.GetFileName(dir) + "\\b.txt", "DELETE_FILE " + beside,
                "DELETE_FILE " + device.TrimEnd('\\')))
            {
                Assert.True(s.Called(ProviderRun.Done));
                Assert.False(File.Exists(Path.Combine(dir, "a.txt")));
                Assert.True(File.Exists(Path.Combine(dir, "b.txt")));
                Assert.True(File.Exists(outside));
                Assert.True(File.Exists(beside));
                Assert.True(Dialogs.Shown("Could not delete " + device.TrimEnd('\\')));
            }
        }

        [Fact]
        public void ExtractIconAndContactImgSaveResizedJpegsAtDevicePaths()
        {
            using (Bitmap b = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(b))
                    g.Clear(Color.Red);
                using (FileStream f = File.Create(Path.Combine(dir, "app.ico")))
                    Icon.FromHandle(b.GetHicon()).Save(f);
                using (FileStream f = File.Create(Path.Combine(dir, "john.jpg")))
                    b.Save(f, ImageFormat.Jpeg);
            }
            File.WriteAllText(Path.Combine(dir, "exe.lnk"), "26#\"\\Program Files\\Tool\\tool.exe\" -x");
            File.WriteAllText(Path.Combine(dir, "doc.lnk"), "22#\\My Documents\\notes.txt");
            string store = Environment.GetEnvironmentVariable("DEVICE_POCKETOUTLOOK");
            Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", Path.Combine(dir, "pocketoutlook.xml"));
            File.WriteAllText(Path.Combine(dir, "pocketoutlook.xml"), "<PocketOutlook><Contact Oid='1' FileAs='Doe, John' MobileTelephoneNumber='555'"
                + " Picture='" + Path.Combine(dir, "john.jpg") + "'/></PocketOutlook>");
            string ico = "EXTRACT_ICON " + device + "app.ico," + device;
            try
            {
                using (Surface s = ProviderRun.Run(ico + "big.jpg,_root.big,false,true", ico + "small.jpg,_root.small,false,false",
                    ico + "sized.jpg,_root.sized,false,true,20x10", "EXTRACT_ICON " + device + "exe.lnk," + device + "exe.jpg,_root.exe,false,true",
                    "EXTRACT_ICON " + device + "doc.lnk," + device + "doc.jpg,_root.doc,false,true",
                    "EXTRACT_ICON " + device + "game.mscr," + device + "game.jpg,_root.mscr,false,true",
                    "CONTACT_IMG 1," + device + "c1.jpg,_root.img,24,12,false"))
                {
                    Assert.True(s.Called(ProviderRun.Done));
                    Assert.Equal(new[] { "true", "true", "true", "exe", "lnk", "exe", "555|||true" }, Array.ConvertAll(
                        new[] { "big", "small", "sized", "exe", "doc", "mscr", "img" }, v => ProviderRun.Variable(s, "_root." + v)));
                    Assert.Equal(new Size(32, 32), JpegSize(Path.Combine(dir, "big.jpg"), Color.Red));
                    Assert.Equal(new Size(16, 16), JpegSize(Path.Combine(dir, "small.jpg"), Color.Red));
                    Assert.Equal(new Size(20, 10), JpegSize(Path.Combine(dir, "sized.jpg"), Color.Red));
                    Assert.Equal(new Size(24, 12), JpegSize(Path.Combine(dir, "c1.jpg"), Color.Red));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", store);
            }
        }

        [Fact]
        public void S2PStatusReadsThePlayersValuesAndCommandsStartOrReachThePlayer()
        {
            Registry.SetValue(Player, "Status", 1);
            Registry.SetValue(Player, "CurrentTitle", "Song A");
            string started = Path.Combine(dir, "started");
            File.WriteAllText(Path.Combine(Surface.AppPath, "s2p.lnk"), "22#\"/usr/bin/touch\" " + started);
            using (Surface s = ProviderRun.Run("S2P_STATUS _root.st1", "S2P_COMMAND Play"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                Assert.Equal("1Song A", ProviderRun.Variable(s, "_root.st1"));
                Assert.True(Wait.Until(() => File.Exists(started)));
                File.Delete(started);

                List<string> posted = new List<string>();
                WindowProcCallback proc = delegate(IntPtr h, uint msg, uint w, uint l)
                {
                    lock (posted)
                        posted.Add(msg + ":" + w);
                    return 0;
                };
                Form player = null;
                s.Form.Invoke(new MethodInvoker(delegate
                {
                    player = new Form();
                    player.Text = "S2P";
                    player.Show();
                    Win32.SetWindowLong(player.Handle, -4, Marshal.GetFunctionPointerForDelegate(proc));
                }));
                Registry.SetValue(Player, "Status", 0);
                s.Play("S2P_COMMAND Play", "S2P_COMMAND Pause", "S2P_COMMAND Next", "S2P_COMMAND Prev", "S2P_COMMAND Stop",
                    "S2P_STATUS _root.st2");
                Assert.True(s.Called("SetVariable _root.st2 = 0Song A"));
                Assert.True(Wait.Until(() => { lock (posted) return posted.Count >= 4; }));
                posted.Sort();
                Assert.Equal(new[] { "273:301", "273:301", "273:302", "273:303" }, posted);
                Assert.False(File.Exists(started));
                s.Form.Invoke(new MethodInvoker(player.Close));
                GC.KeepAlive(proc);
            }
        }
    }
}
