/*
 * Checks the provider's commands that write or delete files and those that talk to the S2P player.
 * Each test works in a fresh folder under the application path, which the movie names in device
 * form. Dispose removes that folder, the files placed beside and outside it, and the s2p.lnk
 * shortcut. It also restores the player's registry values and DEVICE_POCKETOUTLOOK. Filled, Jpeg
 * and JpegSize build solid-colour pictures, save them as JPEG, and check a saved JPEG's format,
 * centre colour and size. Tap drives the selector dialogs for the browsing test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        /// <summary>
        /// A file in the temp folder, outside the application folder, which DELETE_FILE must leave
        /// alone.
        /// </summary>
        readonly string outside = Path.Combine(Path.GetTempPath(), "provider" + Guid.NewGuid().ToString("N") + ".txt");
        /// <summary>
        /// Its path starts with the application folder's path text but names a sibling file, and
        /// the test expects it to survive.
        /// </summary>
        readonly string beside = Surface.AppPath + "-provider.txt";
        const string Player = @"HKEY_CURRENT_USER\Software\A_C\S2P";
        /// <summary>
        /// Recorded so Dispose deletes Software\A_C only when the test created it.
        /// </summary>
        readonly bool hadPlayer = Registry.CurrentUser.OpenSubKey(@"Software\A_C") != null;
        readonly object status = Registry.GetValue(Player, "Status", null), title = Registry.GetValue(Player, "CurrentTitle", null);
        readonly string store = Environment.GetEnvironmentVariable("DEVICE_POCKETOUTLOOK");

        public ProviderFileTests()
        {
            Directory.CreateDirectory(dir);
            // The movie's form of the folder: application path, backslash, folder name, backslash,
            // so file names append directly, as in device + "a.txt".
            device = Surface.AppPath + "\\" + Path.GetFileName(dir) + "\\";
            Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", Path.Combine(dir, "pocketoutlook.xml"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", store);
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

        static Bitmap Filled(int width, int height, Color color)
        {
            Bitmap b = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(b))
                g.Clear(color);
            return b;
        }

        static void Jpeg(string file, Bitmap b)
        {
            // The bitmap is disposed here, so callers pass a new one they do not keep.
            using (b)
            using (FileStream f = File.Create(file))
                b.Save(f, ImageFormat.Jpeg);
        }

        static Size JpegSize(string file, Color pixel)
        {
            using (FileStream f = File.OpenRead(file))
            using (Bitmap b = new Bitmap(f))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, b.RawFormat.Guid);
                // The centre pixel with a tolerance of 8 per channel, because JPEG compression
                // shifts colours slightly.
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
            // In order: a file inside (deleted), an absolute path outside (kept), a "..\" path
            // that leads back into the folder (b.txt kept), the sibling file (kept), and the
            // folder itself (a "Could not delete" dialog).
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
            using (Bitmap b = Filled(32, 32, Color.Red))
            using (FileStream f = File.Create(Path.Combine(dir, "app.ico")))
                Icon.FromHandle(b.GetHicon()).Save(f);
            Jpeg(Path.Combine(dir, "john.jpg"), Filled(32, 32, Color.Red));
            // A program that carries the icon, and a shortcut to it.
            File.WriteAllText(Path.Combine(dir, "hello.cs"), "class Hello { static void Main() { } }");
            // Compiles hello.cs with mcs into app.exe carrying app.ico, so EXTRACT_ICON has a
            // program to take an icon from; it must exit with 0 within 60 seconds.
            ProcessStartInfo mcs = new ProcessStartInfo("mcs", "-win32icon:app.ico -out:app.exe hello.cs");
            mcs.UseShellExecute = false;
            mcs.WorkingDirectory = dir;
            using (Process p = Process.Start(mcs))
                Assert.True(p.WaitForExit(60000) && p.ExitCode == 0);
            // exe.lnk targets app.exe by its device path with an argument; doc.lnk targets a
            // document.
            File.WriteAllText(Path.Combine(dir, "exe.lnk"), "26#\"" + device + "app.exe\" -x");
            File.WriteAllText(Path.Combine(dir, "doc.lnk"), "22#\\My Documents\\notes.txt");
            File.WriteAllText(Path.Combine(dir, "pocketoutlook.xml"), "<PocketOutlook><Contact Oid='1' FileAs='Doe, John' MobileTelephoneNumber='555'"
                + " Picture='" + Path.Combine(dir, "john.jpg") + "'/></PocketOutlook>");
            // Shared prefix: source, then destination folder; each line adds a file name, a
            // variable, two flags and optionally a size.
            string ico = "EXTRACT_ICON " + device + "app.ico," + device;
            // With the last flag true the icon is saved 32x32, with false 16x16, and "20x10"
            // overrides both.
            using (Surface s = ProviderRun.Run(ico + "big.jpg,_root.big,false,true", ico + "small.jpg,_root.small,false,false",
                    ico + "sized.jpg,_root.sized,false,true,20x10", "EXTRACT_ICON " + device + "exe.lnk," + device + "exe.jpg,_root.exe,false,true",
                "EXTRACT_ICON " + device + "app.exe," + device + "app.jpg,_root.app,false,false",
                "EXTRACT_ICON " + Surface.AppPath + "\\FEWidgets.exe," + device + "none.jpg,_root.none,false,true",
                "EXTRACT_ICON " + device + "doc.lnk," + device + "doc.jpg,_root.doc,false,true",
                "EXTRACT_ICON " + device + "game.mscr," + device + "game.jpg,_root.mscr,false,true",
                "CONTACT_IMG 1," + device + "c1.jpg,_root.img,24,12,false"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                // Answers in the order of the names below: true for each icon saved, "exe" for
                // FEWidgets.exe (no file written), "lnk" for the document shortcut and "exe" for
                // the missing .mscr file.
                Assert.Equal(new[] { "true", "true", "true", "true", "true", "exe", "lnk", "exe", "555|||true" }, Array.ConvertAll(
                    new[] { "big", "small", "sized", "exe", "app", "none", "doc", "mscr", "img" }, v => ProviderRun.Variable(s, "_root." + v)));
                Assert.Equal(new Size(32, 32), JpegSize(Path.Combine(dir, "big.jpg"), Color.Red));
                Assert.Equal(new Size(16, 16), JpegSize(Path.Combine(dir, "small.jpg"), Color.Red));
                Assert.Equal(new Size(20, 10), JpegSize(Path.Combine(dir, "sized.jpg"), Color.Red));
                Assert.Equal(new Size(32, 32), JpegSize(Path.Combine(dir, "exe.jpg"), Color.Red));
                Assert.Equal(new Size(16, 16), JpegSize(Path.Combine(dir, "app.jpg"), Color.Red));
                Assert.False(File.Exists(Path.Combine(dir, "none.jpg")));
                Assert.Equal(new Size(24, 12), JpegSize(Path.Combine(dir, "c1.jpg"), Color.Red));
            }
        }

        /// <summary>
        /// Waits for a dialog other than the last one, then taps its list at y until it closes (its
        /// list is laid out as it loads).
        /// </summary>
        static Form Tap(string name, Form last, int y)
        {
            Form f = null;
            // Polls until a visible dialog of that name exists that is not the earlier one, so a
            // selector opened a second time is told apart from the first.
            Assert.True(Wait.Until(delegate { f = Dialogs.Find(name); return f != null && f != last && f.Visible; }));
            Assert.True(Wait.Until(delegate
            {
                try
                {
                    Ui.TapList(f, y);
                }
                catch (InvalidOperationException)
                {
                    // The dialog's window is being made again as it loads.
                }
                // Taps repeatedly until the dialog hides, since a tap made while it is still
                // loading may not take.
                return !f.Visible;
            }));
            return f;
        }

        [Fact]
        public void BrowsingTakesThePictureTappedInFileSelectorAndSelectExistingContactTheTappedContact()
        {
            // Background pictures the selectors load from images/app.
            Directory.CreateDirectory(Path.Combine(dir, "images/app"));
            foreach (string name in new[] { "FileBack", "FileBackSel", "FolderBack", "FolderBackSel", "ContactsBack", "ContactsBackSel" })
                Jpeg(Path.Combine(dir, "images/app/" + name + ".jpg"), new Bitmap(240, 40));
            Jpeg(Path.Combine(dir, "photo.jpg"), Filled(60, 40, Color.Lime));
            File.WriteAllText(Path.Combine(dir, "pocketoutlook.xml"), "<PocketOutlook><Contact Oid='1' FileAs='Doe, John' MobileTelephoneNumber='555'/>"
                + "<Contact Oid='2' FileAs='Roe, Jane'/></PocketOutlook>");
            using (Surface s = ProviderRun.Run())
            {
                try
                {
                    Assert.True(s.Called(ProviderRun.Done));
                    // The selector starts in the application folder: "...", "images\", "photo.jpg".
                    BelteNo.Config.ConfigProvider.AppPath = dir;
                    // Yes answers any question asked during browsing; it is reset to OK in the
                    // finally block.
                    Dialogs.Answer = DialogResult.Yes;
                    s.Play("CONTACT_IMG 1," + device + "z1.jpg,_root.img,24,12,true",
                        "EXTRACT_ICON " + device + "app.ico," + device + "z2.jpg,_root.icon,true,false", "SELECT_EXISTING_CONTACT _root.sel");
                    // Both FileSelector taps at y 100 pick photo.jpg, as the lime centres of
                    // z1.jpg and z2.jpg confirm.
                    Form first = Tap("FileSelector", null, 100);
                    Tap("FileSelector", first, 100);
                    // y 60 picks the second contact, Roe, Jane.
                    Tap("ContactSelector", null, 60);
                    Assert.True(s.Called("SetVariable _root.img = 555|||true"));
                    Assert.True(s.Called("SetVariable _root.icon = true"));
                    // The answer is FileAs, "|", Oid, followed by a NUL character.
                    Assert.True(s.Called("SetVariable _root.sel = Roe, Jane|2\0"));
                    Assert.Equal(new Size(24, 12), JpegSize(Path.Combine(dir, "z1.jpg"), Color.Lime));
                    Assert.Equal(new Size(16, 16), JpegSize(Path.Combine(dir, "z2.jpg"), Color.Lime));
                }
                finally
                {
                    Dialogs.Answer = DialogResult.OK;
                    BelteNo.Config.ConfigProvider.AppPath = Surface.AppPath;
                    // Closes any selector a failed tap left open, on its own thread through
                    // Invoke.
                    foreach (string name in new[] { "FileSelector", "ContactSelector" })
                    {
                        Form f = Dialogs.Find(name);
                        if (f != null && f.Visible)
                            f.Invoke(new MethodInvoker(f.Close));
                    }
                }
            }
        }

        [Fact]
        public void S2PStatusReadsThePlayersValuesAndCommandsStartOrReachThePlayer()
        {
            // S2P_STATUS joins Status and CurrentTitle with no separator, giving "1Song A".
            Registry.SetValue(Player, "Status", 1);
            Registry.SetValue(Player, "CurrentTitle", "Song A");
            string started = Path.Combine(dir, "started");
            // With no player window, Play runs this shortcut, which creates the "started" file.
            File.WriteAllText(Path.Combine(Surface.AppPath, "s2p.lnk"), "22#\"/usr/bin/touch\" " + started);
            using (Surface s = ProviderRun.Run("S2P_STATUS _root.st1", "S2P_COMMAND Play"))
            {
                Assert.True(s.Called(ProviderRun.Done));
                Assert.Equal("1Song A", ProviderRun.Variable(s, "_root.st1"));
                Assert.True(Wait.Until(() => File.Exists(started)));
                File.Delete(started);

                List<string> posted = new List<string>();
                // Records each message and its wParam and returns 0; GC.KeepAlive at the end keeps
                // the delegate alive while native code holds only its function pointer.
                WindowProcCallback proc = delegate(IntPtr h, uint msg, uint w, uint l)
                {
                    lock (posted)
                        posted.Add(msg + ":" + w);
                    return 0;
                };
                Form player = null;
                // Made on the Surface form's thread and titled S2P; the posted messages show the
                // commands reach it.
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
                // Five commands give four messages, sorted because they may arrive in any order:
                // wParam 301 twice, then 302 and 303.
                Assert.True(Wait.Until(() => { lock (posted) return posted.Count >= 4; }));
                posted.Sort();
                Assert.Equal(new[] { "273:301", "273:301", "273:302", "273:303" }, posted);
                // With the window present, Play did not run the shortcut again.
                Assert.False(File.Exists(started));
                s.Form.Invoke(new MethodInvoker(player.Close));
                GC.KeepAlive(proc);
            }
        }
    }
}
