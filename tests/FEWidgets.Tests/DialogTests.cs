/*
 * Ui runs a dialog's blocking job on its own STA thread and polls Application.OpenForms until the
 * named form is shown. It then waits for the dialog's thread to go idle and hands the form to a
 * drive callback. That callback works the form from the test thread through Invoke and through
 * protected mouse handlers reached by reflection. Afterwards Ui closes the form if it is still
 * open, joins the thread, and rethrows any error from the job. DialogTests points the static
 * ConfigProvider.AppPath at a fresh temporary folder with blank images for each test and puts it
 * back on Dispose; the tests then check the file selector, the contact selector, the text and list
 * inputs, and the common configurator.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using BelteNo.Config;
using FEConfigurators;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>
    /// Runs a dialog's job on a UI thread of its own, as the program does, and drives the dialog
    /// from the test: taps and drags go through the list's own mouse handlers.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// result and error are written on the UI thread and read only after Join, so the caller
        /// sees the job's final values.
        /// </summary>
        public static T Run<T>(Func<T> job, string formName, Action<Form> drive)
        {
            T result = default(T);
            Exception error = null;
            AutoResetEvent idle = new AutoResetEvent(false);
            Thread ui = new Thread(delegate ()
            {
                // Attached on the UI thread, since Application.Idle fires for the thread that
                // subscribes; each idle spell sets the event.
                Application.Idle += delegate { idle.Set(); };
                // The job normally calls ShowDialog, so it returns only when the dialog closes; an
                // exception is kept for the test thread.
                try { result = job(); }
                catch (Exception e) { error = e; }
            });
            // WinForms dialogs need a single-threaded apartment.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form form = null;
            // Up to 200 rounds of 50 ms, about 10 s; the loop stops early once the form is found
            // or the thread has ended, as when the job throws before showing anything.
            for (int i = 0; i < 200 && form == null && ui.IsAlive; i++)
            {
                Thread.Sleep(50);
                try
                {
                    // OpenForms is read from another thread and can throw
                    // InvalidOperationException while forms are being added; that round is skipped
                    // and the next one tries again.
                    foreach (Form f in Application.OpenForms)
                        if (f.Name == formName && f.IsHandleCreated && f.Visible)
                            form = f;
                }
                catch (InvalidOperationException) { }
            }
            try
            {
                Assert.True(form != null, formName + " not shown: " + error);
                // The dialog has loaded once its thread waits for input.
                idle.Reset();
                // The Reset drops an idle signal raised before the form was found, so this waits
                // for a fresh one; the wait is capped at 10 s and its outcome is not checked.
                idle.WaitOne(10000);
                drive(form);
            }
            finally
            {
                // Closes the form only if drive left it open, and does so on its own thread.
                if (form != null && !form.IsDisposed && form.Visible)
                    On(form, form.Close);
                ui.Join(10000);
            }
            // Wrapped so that the test fails with the dialog's exception as the inner one.
            if (error != null)
                throw new Exception("dialog failed", error);
            return result;
        }

        /// <summary>
        /// Invoke runs the action on the control's thread and blocks until it has finished, so
        /// successive steps happen in order.
        /// </summary>
        public static void On(Control c, MethodInvoker action)
        {
            c.Invoke(action);
        }

        /// <summary>
        /// Clicks every top-level menu item with this text; if none matches, nothing happens.
        /// </summary>
        public static void Menu(Form form, string text)
        {
            foreach (MenuItem m in form.Menu.MenuItems)
                if (m.Text == text)
                    On(form, m.PerformClick);
        }

        /// <summary>
        /// OnMouseDown and its siblings are protected; they are found on Control, and invoking the
        /// virtual method dispatches to the list's own override.
        /// </summary>
        static void Mouse(Control c, string handler, int x, int y)
        {
            typeof(Control).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        /// <summary>
        /// A down and an up at the same point, with no move in between.
        /// </summary>
        public static void Tap(Control c, int x, int y)
        {
            Mouse(c, "OnMouseDown", x, y);
            Mouse(c, "OnMouseUp", x, y);
        }

        /// <summary>Presses at the first y, moves through the others and lifts at the last.</summary>
        public static void Drag(Control c, int x, params int[] ys)
        {
            // Drag(c, 10, 100, 60, 20) presses at y 100, moves through 100, 60 and 20, and lifts
            // at 20.
            Mouse(c, "OnMouseDown", x, ys[0]);
            foreach (int y in ys)
                Mouse(c, "OnMouseMove", x, y);
            Mouse(c, "OnMouseUp", x, ys[ys.Length - 1]);
        }

        /// <summary>Taps the form's list (WList) on its UI thread.</summary>
        public static void TapList(Form form, int y)
        {
            // Looked up by the key "WList"; the tap lands at x 10 on the form's UI thread.
            Control list = form.Controls["WList"];
            On(form, delegate { Tap(list, 10, y); });
        }
    }

    public class DialogTests : IDisposable
    {
        readonly string appPath = ConfigProvider.AppPath;
        /// <summary>
        /// A new folder name for each test instance, so tests never share files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dialogs" + Guid.NewGuid().ToString("N"));

        public DialogTests()
        {
            // Blank 240×40 JPEGs are saved under the listed names, so that each of these files
            // exists in images/app.
            Directory.CreateDirectory(Path.Combine(dir, "images/app"));
            foreach (string name in new[] { "FileBack", "FileBackSel", "FolderBack", "FolderBackSel", "ContactsBack", "ContactsBackSel" })
                using (Bitmap b = new Bitmap(240, 40))
                    b.Save(Path.Combine(dir, "images/app/" + name + ".jpg"), ImageFormat.Jpeg);
            // AppPath is static, so it is redirected here and put back in Dispose before the
            // folder is deleted.
            ConfigProvider.AppPath = dir;
        }

        public void Dispose()
        {
            ConfigProvider.AppPath = appPath;
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FileSelectorEntersAFolderGoesUpAndGivesTheTappedFileOrNullOnCancel()
        {
            string root = Path.Combine(dir, "browse");
            Directory.CreateDirectory(Path.Combine(root, "pics"));
            foreach (string f in new[] { "a.txt", "b.jpg", "c.bmp", "pics/d.jpg" })
                File.WriteAllText(Path.Combine(root, f), "");
            Func<string> job = delegate
            {
                using (FileSelector sel = new FileSelector())
                {
                    sel.StartPath = root;
                    sel.Pattern = "*.jpg|*.bmp";
                    sel.ShowDialog();
                    return sel.SelectedFile;
                }
            };
            string tapped = "";
            // With rows 40 high, the taps go as follows. The tap at 60 hits row 1, "pics\", and
            // enters the folder. The tap at 20 hits "...", which goes back up. The tap at 140 hits
            // row 3, which is c.bmp after "...", "pics\" and b.jpg. a.txt matches neither pattern.
            string chosen = Ui.Run(job, "FileSelector", delegate (Form f)
            {
                KListControl list = (KListControl)f.Controls["WList"];
                list.SelectedItemChanged += delegate { tapped += list.SelectedItem.Text + ";"; };
                // Rows: "...", "pics\", then the files of both patterns, sorted.
                Ui.TapList(f, 60);
                Ui.TapList(f, 20);
                Ui.TapList(f, 140);
            });
            Assert.Equal("pics\\;...;c.bmp;", tapped);
            Assert.Equal(Path.Combine(root, "c.bmp"), chosen);

            // Cancel leaves SelectedFile null.
            Assert.Null(Ui.Run(job, "FileSelector", f => Ui.Menu(f, "Cancel")));
        }

        [Fact]
        public void ContactSelectorGivesTheTappedContactsNameAndOidFromTheStoreOrNothingOnCancel()
        {
            string store = Path.Combine(dir, "pocketoutlook.xml");
            // Two contacts with a Task between them; the Task is not listed, so row 1 is "Roe,
            // Jane".
            File.WriteAllText(store, "<PocketOutlook>\n<Contact Oid=\"1\" FileAs=\"Doe, John\"/>\n<Task Oid=\"10\" Subject=\"Pay rent\"/>\n<Contact Oid=\"2\" FileAs=\"Roe, Jane\"/>\n</PocketOutlook>");
            string old = Environment.GetEnvironmentVariable("DEVICE_POCKETOUTLOOK");
            // The contact list is read from the file this variable names; the old value, which may
            // be null and then clears the variable, is restored in finally.
            Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", store);
            try
            {
                Func<string> job = delegate
                {
                    using (ContactSelector cont = new ContactSelector())
                    {
                        cont.ShowDialog();
                        // An empty string stands for "no contact chosen", telling Cancel apart
                        // from a tapped contact.
                        return cont.SelectedOID == null ? "" : cont.SelectedName + "|" + cont.SelectedOID;
                    }
                };
                // y 60 falls in row 1, the second contact.
                Assert.Equal("Roe, Jane|2", Ui.Run(job, "ContactSelector", f => Ui.TapList(f, 60)));
                Assert.Equal("", Ui.Run(job, "ContactSelector", f => Ui.Menu(f, "Cancel")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", old);
            }
        }

        [Fact]
        public void TextInputAndListInputGiveTheTextOrValueOnOkAndEmptyOnCancel()
        {
            foreach (string button in new[] { "Ok", "Cancel" })
            {
                string text = Ui.Run(() => new TextInput().ShowInput("Name"), "TextInput", delegate (Form f)
                {
                    Ui.On(f, delegate { f.Controls["TxtInput"].Text = "Ann"; });
                    Ui.Menu(f, button);
                });
                // A last text without its value is left out.
                string value = Ui.Run(() => new ListInput().ShowInput("Colour", "Red|r|Blue|b|Green", true), "ListInput", delegate (Form f)
                {
                    // The source alternates text and value, so index 1 is Blue with the value b.
                    Ui.On(f, delegate { ((ComboBox)f.Controls["List"]).SelectedIndex = 1; });
                    Ui.Menu(f, button);
                });
                // Ok gives "Ann" and "b"; Cancel gives an empty string from each dialog, which
                // joins to "|".
                Assert.Equal(button == "Ok" ? "Ann|b" : "|", text + "|" + value);
            }
        }

        [Fact]
        public void CommonConfiguratorShowsTheWidgetsOptionsAndSavesAToggleAndAnEdit()
        {
            Directory.CreateDirectory(Path.Combine(dir, "configurators"));
            Directory.CreateDirectory(Path.Combine(dir, "widgets/clock"));
            // widgets.xml lists only the clock, so the "gone" entry in simple_config.xml adds no
            // rows and the list shows only Clock and its three options.
            File.WriteAllText(Path.Combine(dir, "widgets.xml"),
                "<Widgets><Widget UniqueID=\"clock\" FriendlyName=\"Clock\" Icon=\"i.png\" Widget=\"widgets\\clock\\clock.swf\" Version=\"1.0\" Configurator=\"FEConfigurators.dll,FEConfigurators.CommonConfigurator\"/></Widgets>");
            File.WriteAllText(Path.Combine(dir, "configurators/simple_config.xml"),
                "<Configurators>\n" +
                "<Widget UniqueID=\"gone\"><Config Text=\"Not installed\" FileName=\"\\widgets\\gone\\config.xml\" Key=\"x\" Type=\"Boolean\" DefaultValue=\"true\"/></Widget>\n" +
                "<Widget UniqueID=\"clock\">\n" +
                "<Config Text=\"Show seconds\" FileName=\"\\widgets\\clock\\config.xml\" Key=\"Seconds\" Type=\"Boolean\" DefaultValue=\"true\"/>\n" +
                "<Config Text=\"Refresh minutes\" FileName=\"\\widgets\\clock\\config.xml\" Key=\"Refresh\" Type=\"Number\" DefaultValue=\"15\" TextWidth=\"60\"/>\n" +
                "<Config Text=\"City\" FileName=\"\\widgets\\clock\\config.xml\" Key=\"City\" Type=\"String\" DefaultValue=\"Paris\"/>\n" +
                "</Widget>\n</Configurators>");
            string config = Path.Combine(dir, "widgets/clock/config.xml");
            // A saved Refresh of 30 must be shown instead of the default 15.
            ConfigProvider.SaveConfig(config, "Refresh", "30");

            string shown = "";
            Ui.Run(delegate { new CommonConfigurator().Open(dir); return 0; }, "CommonConfiguratorWnd", delegate (Form f)
            {
                KListControl list = (KListControl)f.Controls["WList"];
                Control edit = f.Controls["TxtEdit"];
                // One row each, 40 high: the widget's name, then its options.
                Ui.TapList(f, 20);
                Ui.On(f, delegate { shown += list.SelectedItem.Text + ";"; });
                Ui.TapList(f, 60);
                // One tap on "Show seconds" turns its default of true into False.
                Ui.On(f, delegate { shown += list.SelectedItem.Text + "=" + ((CheckedKListItem)list.SelectedItem).Checked + ";"; });
                Ui.TapList(f, 100);
                Ui.On(f, delegate
                {
                    shown += list.SelectedItem.Text + "=" + edit.Text + (edit.Visible ? " editing;" : ";");
                    edit.Text = "45";
                });
                // The edited row is now at the top; the tap on the next one ends the edit.
                Ui.TapList(f, 60);
                Ui.On(f, delegate { shown += list.SelectedItem.Text + "=" + edit.Text + ";"; });
                Ui.Menu(f, "Close");
            });
            Assert.Equal("Clock;Show seconds=False;Refresh minutes=30 editing;City=Paris;", shown);
            // After Close the clock's config file holds the toggled Seconds, the edited Refresh
            // and City as Paris.
            Assert.Equal("false|45|Paris", ConfigProvider.GetConfig(config, "Seconds") + "|" + ConfigProvider.GetConfig(config, "Refresh") + "|" + ConfigProvider.GetConfig(config, "City"));
        }
    }
}
