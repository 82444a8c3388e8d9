/*
 * Checks the provider's Pocket Outlook commands by writing a store file, playing a movie on a
 * Surface and matching the SetVariable and RaiseEvent calls it records. The constructor points
 * DEVICE_POCKETOUTLOOK at a fresh temporary folder. Dispose restores the earlier value and deletes
 * that folder, so no test sees another's store. Store replaces the whole file each time. The event
 * tests call it again while the Surface is still running, so the store changes and the subscribed
 * folders raise events. Run puts the same two opening lines ahead of every movie.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace FEWidgets.Tests
{
    /// <summary>
    /// FECommandProvider's Pocket Outlook commands, sent by the movie on the widget surface and
    /// answered from the device's Pocket Outlook store (a file of each test's own).
    /// </summary>
    public class PocketOutlookCommandsTests : IDisposable
    {
        /// <summary>
        /// One folder per test instance; the "N" format gives the GUID as 32 hex digits without
        /// dashes, so the name is a plain file name.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "poom" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read in the field initializer, before the constructor overwrites the variable, so
        /// Dispose can put back the earlier value; if it was unset this is null, and setting null
        /// removes the variable again.
        /// </summary>
        readonly string before = Environment.GetEnvironmentVariable("DEVICE_POCKETOUTLOOK");

        public PocketOutlookCommandsTests()
        {
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", Path.Combine(dir, "pocketoutlook.xml"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("DEVICE_POCKETOUTLOOK", before);
            // Recursive, so pictures written by CONTACT_IMG into the folder go with it.
            Directory.Delete(dir, true);
        }

        void Store(params string[] items)
        {
            // Each item goes on its own line inside the root, in argument order; that order is the
            // order the items appear in the file.
            File.WriteAllText(Path.Combine(dir, "pocketoutlook.xml"), "<PocketOutlook>\n" + string.Join("\n", items) + "\n</PocketOutlook>");
        }

        static Surface Run(params string[] lines)
        {
            // Two extra slots for the fixed opening lines; the caller's lines start at index 2, so
            // Run("A") plays DownMargin, INIT_APP, then A.
            string[] movie = new string[lines.Length + 2];
            movie[0] = "$_root.FEWidgetsAPI.DownMargin 0";
            movie[1] = "INIT_APP";
            lines.CopyTo(movie, 2);
            return new Surface("<Set Name=\"UseFlash7\" Value=\"true\"/>", "", Surface.Providers, movie);
        }

        static string Day(int days)
        {
            // Dates are relative to today and use the same yyyy-MM-dd pattern the GET_TASKS lines
            // pass, so expected answers can be built with this helper too; Day(-1) is yesterday.
            return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
        }

        static string Event(string name, string change)
        {
            // The event name and the change kind are separated by a tab inside the RaiseEvent
            // call.
            return "CallFunction RaiseEvent(" + name + "\t" + change + ")";
        }

        [Fact]
        public void ContactInfoAndContactImgAnswerWithTheContactsNumbersAndPicture()
        {
            string picture = Path.Combine(dir, "john.jpg");
            using (Bitmap b = new Bitmap(40, 30))
            using (FileStream f = File.Create(picture))
                b.Save(f, ImageFormat.Jpeg);
            // Contact 1 has every number and a 40x30 picture; contact 2 has only a mobile number
            // and no picture.
            Store("<Contact Oid='1' FileAs='Doe, John' MobileTelephoneNumber='555 0101' HomeTelephoneNumber='h1' Home2TelephoneNumber='h2'"
                + " BusinessTelephoneNumber='b1' Business2TelephoneNumber='b2' Picture='" + picture + "'/>",
                "<Contact Oid='2' FileAs='Roe, Jane' MobileTelephoneNumber='555 0202'/>");
            string saved = Path.Combine(dir, "c1.jpg");
            using (Surface s = Run("CONTACT_INFO 1,_root.info", "CONTACT_INFO 9,_root.none",
                "CONTACT_IMG 1," + saved + ",_root.img,20,10,false",
                "CONTACT_IMG 2," + Path.Combine(dir, "c2.jpg") + ",_root.img2,20,10,false",
                "CONTACT_IMG 9," + Path.Combine(dir, "c9.jpg") + ",_root.img9,20,10,false"))
            {
                // Mobile first, then the two home numbers joined with no separator, then the two
                // business numbers, with "|" between the three groups.
                Assert.True(s.Called("SetVariable _root.info = 555 0101|h1h2|b1b2"));
                // An unknown Oid answers an empty value.
                Assert.True(s.Called("SetVariable _root.none = "));
                // CONTACT_IMG answers like CONTACT_INFO plus "|true" once the picture is saved.
                Assert.True(s.Called("SetVariable _root.img = 555 0101|h1h2|b1b2|true"));
                using (FileStream f = File.OpenRead(saved))
                using (Image image = Image.FromStream(f))
                {
                    // The picture is rescaled to the requested 20x10, not kept at 40x30, and saved
                    // as JPEG.
                    Assert.Equal(new Size(20, 10), image.Size);
                    Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
                }
                // With no picture the answer ends "|false" and no file is written, as the check on
                // c2.jpg shows.
                Assert.True(s.Called("SetVariable _root.img2 = 555 0202|||false"));
                // An unknown contact gives just "|false", unlike CONTACT_INFO's empty answer.
                Assert.True(s.Called("SetVariable _root.img9 = |false"));
                Assert.False(File.Exists(Path.Combine(dir, "c2.jpg")));
            }
        }

        [Fact]
        public void GetTasksGivesTheIncompleteTasksDueBeforeOrOnTodayAsTheFilterSays()
        {
            // Late is overdue, Now is due today with no Complete attribute, Done is complete, Soon
            // is due tomorrow, and Someday has no dates.
            string[] tasks = {
                "<Task Oid='10' Subject='Late' StartDate='" + Day(-5) + "' DueDate='" + Day(-1) + "' Complete='false'/>",
                "<Task Oid='11' Subject='Now' StartDate='" + Day(-9) + "' DueDate='" + Day(0) + "'/>",
                "<Task Oid='12' Subject='Done' StartDate='" + Day(-9) + "' DueDate='" + Day(-2) + "' Complete='true'/>",
                "<Task Oid='13' Subject='Soon' StartDate='" + Day(-1) + "' DueDate='" + Day(1) + "'/>",
                "<Task Oid='14' Subject='Someday'/>" };
            Store(tasks);
            // Each task is "|Subject|Start|Due", with the results concatenated.
            string late = "|Late|" + Day(-5) + "|" + Day(-1), now = "|Now|" + Day(-9) + "|" + Day(0);
            using (Surface s = Run("GET_TASKS _root.all,all,yyyy-MM-dd", "GET_TASKS _root.late,overdued,yyyy-MM-dd",
                "GET_TASKS _root.today,today,yyyy-MM-dd", "GET_TASKS _root.start,ALL,yyyy-MM-dd,true"))
            {
                Assert.True(s.Called("SetVariable _root.all = " + late + now));
                // "overdued" keeps only tasks due before today; "today" keeps only the one due
                // today.
                Assert.True(s.Called("SetVariable _root.late = " + late));
                Assert.True(s.Called("SetVariable _root.today = " + now));
                // A fourth argument of true, with the filter written as "ALL", gives Now before
                // Late: Now starts at Day(-9), earlier than Late's Day(-5).
                Assert.True(s.Called("SetVariable _root.start = " + now + late));

                // Only Done, Soon and Someday remain, and none of them qualifies.
                Store(tasks[2], tasks[3], tasks[4]);
                s.Play("GET_TASKS _root.none,all");
                // With nothing to return the answer is a single "|".
                Assert.True(s.Called("SetVariable _root.none = |"));
            }
        }

        [Fact]
        public void GetAppointmentsGivesTheNextOnesFromNowInStartOrder()
        {
            // Taken once, so the stored times and the expected strings share one instant.
            DateTime now = DateTime.Now;
            string format = "yyyy-MM-dd HH:mm";
            Func<int, string, double, string> appointment = delegate(int oid, string subject, double hours)
            {
                return "<Appointment Oid='" + oid + "' Subject='" + subject + "' Start='" + now.AddHours(hours).ToString("s")
                    + "' End='" + now.AddHours(hours + 1).ToString("s") + "' Location='at " + subject + "'/>";
            };
            Func<string, double, string> expected = delegate(string subject, double hours)
            {
                // Expected form: |Subject|Start|End|Location, with both times in the format the
                // command was given.
                return "|" + subject + "|" + now.AddHours(hours).ToString(format) + "|" + now.AddHours(hours + 1).ToString(format) + "|at " + subject;
            };
            // Stored out of order: Gone started two hours ago, and the others start 24, 1 and 48
            // hours from now.
            Store(appointment(20, "Gone", -2), appointment(21, "Later", 24), appointment(22, "Next", 1), appointment(23, "Last", 48));
            // A count of 2 skips the past Gone, orders the rest by start, and drops Last: Next
            // (+1h) then Later (+24h).
            using (Surface s = Run("GET_APPOINTMENTS _root.a," + "2," + format))
                Assert.True(s.Called("SetVariable _root.a = " + expected("Next", 1) + expected("Later", 24)));
        }

        [Fact]
        public void PoomEventsReachTheMovieWhenTheStoreChangesWhileSubscribed()
        {
            Store("<Contact Oid='1' FileAs='Doe, John'/>", "<Task Oid='10' Subject='Pay rent'/>",
                "<Appointment Oid='20' Subject='Dentist' Start='2026-12-14T10:00:00'/>");
            using (Surface s = Run("POOM_EVENT_SUSC Contacts", "POOM_EVENT_SUSC Tasks", "POOM_EVENT_SUSC Appointments",
                "CONTACT_INFO 1,_root.ready"))
            {
                // Movie lines play in order, so this answer means the three subscriptions came
                // first; a contact with no numbers answers "||".
                Assert.True(s.Called("SetVariable _root.ready = ||"));
                // Contact 2 is added, the task's subject changes and the appointment disappears,
                // giving each folder its own change kind.
                Store("<Contact Oid='1' FileAs='Doe, John'/>", "<Contact Oid='2' FileAs='Roe, Jane'/>",
                    "<Task Oid='10' Subject='Pay the rent'/>");
                Assert.True(s.Called(Event("ContactsChanged", "ItemAdded")));
                Assert.True(s.Called(Event("TasksChanged", "ItemChanged")));
                Assert.True(s.Called(Event("AppointmentsChanged", "ItemDeleted")));
            }
        }

        [Fact]
        public void PoomSubscriptionsAreCountedPerFolderAndAnUnknownFolderIsRefused()
        {
            Store("<Task Oid='10' Subject='Pay rent'/>", "<Contact Oid='1' FileAs='Doe, John'/>");
            // Tasks is subscribed twice and unsubscribed once, so one subscription remains;
            // Calendar is not a folder name and both of its lines show dialogs.
            using (Surface s = Run("POOM_EVENT_SUSC Tasks", "POOM_EVENT_SUSC Tasks", "POOM_EVENT_UNSUSC Tasks",
                "POOM_EVENT_SUSC Contacts", "POOM_EVENT_SUSC Calendar", "POOM_EVENT_UNSUSC Calendar", "CONTACT_INFO 1,_root.ready"))
            {
                Assert.True(Dialogs.Shown("POOM_EVENT_SUSC: Invalid Folder"));
                Assert.True(Dialogs.Shown("POOM_EVENT_UNSUSC: Invalid Folder"));
                Assert.True(s.Called("SetVariable _root.ready = ||"));
                // Only the task differs from the previous store, so only Tasks should report a
                // change.
                Store("<Task Oid='10' Subject='Pay the rent'/>", "<Contact Oid='1' FileAs='Doe, John'/>");
                Assert.True(s.Called(Event("TasksChanged", "ItemChanged")));

                // The second unsubscribe ends Tasks; Contacts is still subscribed.
                s.Play("POOM_EVENT_UNSUSC Tasks", "CONTACT_INFO 1,_root.unsubscribed");
                Assert.True(s.Called("SetVariable _root.unsubscribed = ||"));
                // The task comes first in the file, so its change is sent before the contact's.
                Store("<Task Oid='10' Subject='Pay rent now'/>", "<Contact Oid='1' FileAs='Doe, Jon'/>");
                // Once the later contact event is seen, any task event would already be recorded,
                // so exactly one TasksChanged, from before, shows none came now.
                Assert.True(s.Called(Event("ContactsChanged", "ItemChanged")));
                Assert.Single(s.Calls.FindAll(c => c == Event("TasksChanged", "ItemChanged")));
            }
        }
    }
}
