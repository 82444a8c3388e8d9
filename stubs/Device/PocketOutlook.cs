// Stand-in for the device's Pocket Outlook: Microsoft.WindowsMobile.PocketOutlook (session,
// folders, items, Restrict, Sort) and PocketOutlook, the POOM COM interop through which
// PoomFolderMonitor logs on and registers folder notifications.
//
// The store is ONE XML file that a person edits: the path in environment variable
// DEVICE_POCKETOUTLOOK when set, else ~/.device/pocketoutlook.xml. A missing file is an empty
// store. Dates are ISO 8601 (invariant); a missing attribute is empty/none; oids are unique
// across the file:
//   <PocketOutlook>
//     <Contact Oid="1" FileAs="Doe, John" MobileTelephoneNumber="555 0101" HomeTelephoneNumber=""
//              Home2TelephoneNumber="" BusinessTelephoneNumber="" Business2TelephoneNumber=""
//              Picture="/path/to/john.jpg" />
//     <Task Oid="10" Subject="Pay rent" StartDate="2026-12-01" DueDate="2026-12-13" Complete="false" />
//     <Appointment Oid="20" Subject="Dentist" Start="2026-12-14T10:00:00" End="2026-12-14T11:00:00"
//                  Location="Main St" />
//   </PocketOutlook>
// The file is read again whenever its time stamp or length changes. While a window is logged on
// (ApplicationClass.Logon) the file is polled twice a second; on a change the items as the window
// last saw them (at logon, then at each change) are compared with the new ones, and for each item
// created, deleted or changed in a folder that the window registered (SetProps with
// PIMPR_FOLDERNOTIFICATIONS) it is sent the remote-change message: WM_APP+0x105 created, +0x106
// deleted, +0x107 changed; WParam the item's oid, LParam the folder (9 calendar, 10 contacts,
// 13 tasks).
//
// Restrict evaluates conditions "[Property] op value" joined by AND; op is =, <>, <, <=, >, >=;
// value is a number, TRUE/FALSE, or quoted text or date (a date in the current culture; one
// written without a time compares by day). A condition on a date that the item lacks is false.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    /// <summary>The store file and its items, read again when the file changes.</summary>
    internal static class Store
    {
        static object sync = new object();
        static string stamp;
        static List<PimItem> items = new List<PimItem>();

        public static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("DEVICE_POCKETOUTLOOK");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".device"), "pocketoutlook.xml");
                return path;
            }
        }

        /// <summary>Every item of the store; current is a stamp that changes with the file.</summary>
        public static List<PimItem> Items(out string current)
        {
            lock (sync)
            {
                string path = FilePath;
                FileInfo f = new FileInfo(path);
                string now = f.Exists ? path + "|" + f.LastWriteTimeUtc.Ticks + "|" + f.Length : path;
                if (now != stamp)
                {
                    items = Load(path);
                    stamp = now;
                }
                current = stamp;
                return items;
            }
        }

        static List<PimItem> Load(string path)
        {
            List<PimItem> list = new List<PimItem>();
            if (!File.Exists(path))
                return list;
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                if (n.NodeType != XmlNodeType.Element)
                    continue;
                Dictionary<string, string> values = new Dictionary<string, string>();
                foreach (XmlAttribute a in n.Attributes)
                    values[a.Name] = a.Value;
                if (n.Name == "Contact")
                    list.Add(new Contact(values));
                else if (n.Name == "Task")
                    list.Add(new Task(values));
                else if (n.Name == "Appointment")
                    list.Add(new Appointment(values));
            }
            return list;
        }

        public static PimItem Find(Type kind, ItemId id)
        {
            string current;
            foreach (PimItem i in Items(out current))
                if (i.GetType() == kind && i.ItemId.Oid == id.Oid)
                    return i;
            throw new ArgumentException("The store holds no " + kind.Name + " with oid " + id);
        }
    }

    /// <summary>Restrict's query: conditions "[Property] op value" joined by AND.</summary>
    internal static class Query
    {
        static readonly Regex condition = new Regex(
            @"\G\s*\[(\w+)\]\s*(<=|>=|<>|=|<|>)\s*(""([^""]*)""|TRUE|FALSE|-?\d+)\s*(?:(AND)\b|$)",
            RegexOptions.IgnoreCase);

        public static List<PimItem> Select(List<PimItem> items, string query)
        {
            List<Match> conditions = new List<Match>();
            int pos = 0;
            Match m;
            do
            {
                m = condition.Match(query, pos);
                if (!m.Success)
                    throw new ArgumentException("Invalid query: " + query);
                conditions.Add(m);
                pos = m.Index + m.Length;
            }
            while (m.Groups[5].Success);
            return items.FindAll(delegate(PimItem item)
            {
                foreach (Match c in conditions)
                    if (!Holds(item, c))
                        return false;
                return true;
            });
        }

        static bool Holds(PimItem item, Match c)
        {
            object v = item.Value(c.Groups[1].Value);
            if (v == null)
                return false;
            string literal = c.Groups[3].Value;
            int cmp;
            if (c.Groups[4].Success)
            {
                string text = c.Groups[4].Value;
                if (v is DateTime)
                {
                    CultureInfo culture = CultureInfo.CurrentCulture;
                    DateTime x = (DateTime)v;
                    DateTime day;
                    if (DateTime.TryParseExact(text, culture.DateTimeFormat.ShortDatePattern, culture, DateTimeStyles.None, out day))
                        x = x.Date;
                    cmp = x.CompareTo(DateTime.Parse(text, culture));
                }
                else
                    cmp = string.Compare(Convert.ToString(v, CultureInfo.InvariantCulture), text, StringComparison.OrdinalIgnoreCase);
            }
            else if (string.Compare(literal, "TRUE", true) == 0 || string.Compare(literal, "FALSE", true) == 0)
                cmp = Convert.ToBoolean(v).CompareTo(string.Compare(literal, "TRUE", true) == 0);
            else
                cmp = Convert.ToInt64(v).CompareTo(long.Parse(literal, CultureInfo.InvariantCulture));
            switch (c.Groups[2].Value)
            {
                case "=": return cmp == 0;
                case "<>": return cmp != 0;
                case "<": return cmp < 0;
                case "<=": return cmp <= 0;
                case ">": return cmp > 0;
                default: return cmp >= 0;
            }
        }
    }

    public class ItemId
    {
        internal readonly int Oid;

        public ItemId(int oid)
        {
            Oid = oid;
        }

        public override string ToString()
        {
            return Oid.ToString(CultureInfo.InvariantCulture);
        }
    }

    public abstract class PimItem
    {
        Dictionary<string, string> values;
        ItemId id;

        internal PimItem(Dictionary<string, string> values)
        {
            this.values = values;
            id = new ItemId(int.Parse(Get("Oid"), CultureInfo.InvariantCulture));
        }

        internal PimItem(PimItem stored) : this(stored.values) { }

        public ItemId ItemId
        {
            get { return id; }
        }

        /// <summary>The folder that holds this kind of item (PocketOutlook.OlDefaultFolders).</summary>
        internal abstract int Folder { get; }

        /// <summary>All the item's values, to tell whether the store changed it.</summary>
        internal string Text
        {
            get
            {
                List<string> keys = new List<string>(values.Keys);
                keys.Sort(StringComparer.Ordinal);
                string s = "";
                foreach (string k in keys)
                    s += k + "=" + values[k] + "\n";
                return s;
            }
        }

        protected string Get(string name)
        {
            string v;
            return values.TryGetValue(name, out v) ? v : "";
        }

        protected DateTime GetDate(string name)
        {
            string v = Get(name);
            return v.Length == 0 ? DateTime.MinValue : DateTime.Parse(v, CultureInfo.InvariantCulture);
        }

        /// <summary>The named property for Restrict and Sort: Oid, or a property of the item; null for a date it lacks.</summary>
        internal object Value(string name)
        {
            if (string.Compare(name, "Oid", true) == 0)
                return id.Oid;
            PropertyInfo p = GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
            if (p == null)
                throw new ArgumentException("Unknown property: " + name);
            if (p.PropertyType == typeof(DateTime) && Get(p.Name).Length == 0)
                return null;
            return p.GetValue(this, null);
        }
    }

    public class Contact : PimItem
    {
        internal Contact(Dictionary<string, string> values) : base(values) { }

        public Contact(ItemId id) : base(Store.Find(typeof(Contact), id)) { }

        internal override int Folder
        {
            get { return (int)global::PocketOutlook.OlDefaultFolders.olFolderContacts; }
        }

        public string MobileTelephoneNumber { get { return Get("MobileTelephoneNumber"); } }
        public string HomeTelephoneNumber { get { return Get("HomeTelephoneNumber"); } }
        public string Home2TelephoneNumber { get { return Get("Home2TelephoneNumber"); } }
        public string BusinessTelephoneNumber { get { return Get("BusinessTelephoneNumber"); } }
        public string Business2TelephoneNumber { get { return Get("Business2TelephoneNumber"); } }

        /// <summary>The image file that the store names, null when it names none.</summary>
        public Image Picture
        {
            get
            {
                string file = Get("Picture");
                if (file.Length == 0)
                    return null;
                using (FileStream s = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (Image stored = Image.FromStream(s))
                    return new Bitmap(stored);
            }
        }

        public override string ToString()
        {
            return Get("FileAs");
        }
    }

    public class Task : PimItem
    {
        internal Task(Dictionary<string, string> values) : base(values) { }

        public Task(ItemId id) : base(Store.Find(typeof(Task), id)) { }

        internal override int Folder
        {
            get { return (int)global::PocketOutlook.OlDefaultFolders.olFolderTasks; }
        }

        public string Subject { get { return Get("Subject"); } }
        public DateTime StartDate { get { return GetDate("StartDate"); } }
        public DateTime DueDate { get { return GetDate("DueDate"); } }

        internal bool Complete
        {
            get { return Get("Complete").Length != 0 && bool.Parse(Get("Complete")); }
        }
    }

    public class Appointment : PimItem
    {
        internal Appointment(Dictionary<string, string> values) : base(values) { }

        public Appointment(ItemId id) : base(Store.Find(typeof(Appointment), id)) { }

        internal override int Folder
        {
            get { return (int)global::PocketOutlook.OlDefaultFolders.olFolderCalendar; }
        }

        public string Subject { get { return Get("Subject"); } }
        public DateTime Start { get { return GetDate("Start"); } }
        public DateTime End { get { return GetDate("End"); } }
        public string Location { get { return Get("Location"); } }
    }

    /// <summary>
    /// A folder's items (kept up to date with the store) or a Restrict result (fixed when made).
    /// </summary>
    public abstract class PimItemCollection : IEnumerable, IDisposable
    {
        Type kind;
        string stamp;
        List<PimItem> items;
        string sortProperty;
        bool sortDescending;

        /// <summary>Raised for changes made through this session; the stand-in's items are only read, so never here.</summary>
        public event ListChangedEventHandler ListChanged;

        internal PimItemCollection(Type kind)
        {
            this.kind = kind;
        }

        internal PimItemCollection(List<PimItem> items)
        {
            this.items = items;
        }

        internal List<PimItem> List
        {
            get
            {
                lock (this)
                {
                    if (kind == null)
                        return items;
                    string current;
                    List<PimItem> all = Store.Items(out current);
                    if (current != stamp)
                    {
                        items = all.FindAll(delegate(PimItem i) { return i.GetType() == kind; });
                        stamp = current;
                        if (sortProperty != null)
                            items = Sorted(items);
                    }
                    return items;
                }
            }
        }

        List<PimItem> Sorted(List<PimItem> list)
        {
            Func<PimItem, object> key = delegate(PimItem i) { return i.Value(sortProperty); };
            return (sortDescending ? list.OrderByDescending(key) : list.OrderBy(key)).ToList();
        }

        public int Count
        {
            get { return List.Count; }
        }

        public int IndexOf(PimItem item)
        {
            return List.FindIndex(delegate(PimItem i) { return i.ItemId.Oid == item.ItemId.Oid; });
        }

        public void Sort(string property, bool descending)
        {
            lock (this)
            {
                sortProperty = property;
                sortDescending = descending;
                items = Sorted(List);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return List.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ContactCollection : PimItemCollection
    {
        internal ContactCollection() : base(typeof(Contact)) { }
        ContactCollection(List<PimItem> items) : base(items) { }

        public Contact this[int index] { get { return (Contact)List[index]; } }

        public ContactCollection Restrict(string query)
        {
            return new ContactCollection(Query.Select(List, query));
        }
    }

    public class TaskCollection : PimItemCollection
    {
        internal TaskCollection() : base(typeof(Task)) { }
        TaskCollection(List<PimItem> items) : base(items) { }

        public Task this[int index] { get { return (Task)List[index]; } }

        public TaskCollection Restrict(string query)
        {
            return new TaskCollection(Query.Select(List, query));
        }
    }

    public class AppointmentCollection : PimItemCollection
    {
        internal AppointmentCollection() : base(typeof(Appointment)) { }
        AppointmentCollection(List<PimItem> items) : base(items) { }

        public Appointment this[int index] { get { return (Appointment)List[index]; } }

        public AppointmentCollection Restrict(string query)
        {
            return new AppointmentCollection(Query.Select(List, query));
        }
    }

    public class ContactFolder
    {
        ContactCollection items = new ContactCollection();
        public ContactCollection Items { get { return items; } }
    }

    public class TaskFolder
    {
        TaskCollection items = new TaskCollection();
        public TaskCollection Items { get { return items; } }
    }

    public class AppointmentFolder
    {
        AppointmentCollection items = new AppointmentCollection();
        public AppointmentCollection Items { get { return items; } }
    }

    /// <summary>A session on the store; it holds nothing that needs releasing.</summary>
    public class OutlookSession : IDisposable
    {
        ContactFolder contacts = new ContactFolder();
        TaskFolder tasks = new TaskFolder();
        AppointmentFolder appointments = new AppointmentFolder();

        public ContactFolder Contacts { get { return contacts; } }
        public TaskFolder Tasks { get { return tasks; } }
        public AppointmentFolder Appointments { get { return appointments; } }

        public void Dispose()
        {
        }
    }
}

namespace PocketOutlook
{
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Microsoft.WindowsCE.Forms;
    using Microsoft.WindowsMobile.PocketOutlook;

    public enum OlDefaultFolders { olFolderCalendar = 9, olFolderContacts = 10, olFolderTasks = 13 }

    public struct _CEPROPVAL
    {
        public uint propid;
        public ushort wLenData;
        public ushort wFlags;
        public uint ulVal;
        public uint padding;
    }

    public interface IItem
    {
        void SetProps(int flags, int count, ref _CEPROPVAL props);
    }

    public interface Folder
    {
    }

    public interface Application
    {
        void Logon(int hwnd);
        void Logoff();
        Folder GetDefaultFolder(OlDefaultFolders folder);
    }

    /// <summary>A default folder; SetProps with PIMPR_FOLDERNOTIFICATIONS registers its notifications.</summary>
    internal class FolderClass : Folder, IItem
    {
        const uint PIMPR_FOLDERNOTIFICATIONS = 0x10010013;

        ApplicationClass application;
        int folder;

        public FolderClass(ApplicationClass application, int folder)
        {
            this.application = application;
            this.folder = folder;
        }

        public void SetProps(int flags, int count, ref _CEPROPVAL props)
        {
            if (props.propid != PIMPR_FOLDERNOTIFICATIONS)
                throw new NotSupportedException("Folder property " + props.propid.ToString("X"));
            application.Register(folder, props.ulVal);
        }
    }

    /// <summary>
    /// A POOM session: the window logged on gets the remote-change messages of the folders it
    /// registered, sent when the store file changes (watched from the first logon on).
    /// </summary>
    public class ApplicationClass : Application
    {
        const uint PIMFOLDERNOTIFICATION_REMOTE = 1;
        const int WM_APP = 0x8000;
        const int PIM_ITEM_CREATED_REMOTE = WM_APP + 0x105;
        const int PIM_ITEM_DELETED_REMOTE = WM_APP + 0x106;
        const int PIM_ITEM_CHANGED_REMOTE = WM_APP + 0x107;
        const int Interval = 500;

        static List<ApplicationClass> sessions = new List<ApplicationClass>();
        static Thread watcher;

        int hwnd;
        Dictionary<int, uint> notifications = new Dictionary<int, uint>();
        string seenStamp;
        Dictionary<string, PimItem> seen;

        public void Logon(int hwnd)
        {
            this.hwnd = hwnd;
            lock (this)
            {
                seen = null;
                seenStamp = null;
                Compare();
            }
            lock (sessions)
            {
                if (!sessions.Contains(this))
                    sessions.Add(this);
                if (watcher == null)
                {
                    watcher = new Thread(Watch);
                    watcher.IsBackground = true;
                    watcher.Start();
                }
            }
        }

        public void Logoff()
        {
            lock (sessions)
            {
                sessions.Remove(this);
            }
            lock (notifications)
            {
                notifications.Clear();
            }
        }

        public Folder GetDefaultFolder(OlDefaultFolders folder)
        {
            return new FolderClass(this, (int)folder);
        }

        internal void Register(int folder, uint flags)
        {
            lock (notifications)
            {
                notifications[folder] = flags;
            }
        }

        bool Registered(int folder)
        {
            uint flags;
            lock (notifications)
            {
                return notifications.TryGetValue(folder, out flags) && (flags & PIMFOLDERNOTIFICATION_REMOTE) != 0;
            }
        }

        static void Watch()
        {
            while (true)
            {
                Thread.Sleep(Interval);
                ApplicationClass[] all;
                lock (sessions)
                {
                    all = sessions.ToArray();
                }
                foreach (ApplicationClass a in all)
                    foreach (int[] change in a.Compare())
                        a.Notify(change[0], change[1], change[2]);
            }
        }

        /// <summary>
        /// The changes since this session's last look, each {message, oid, folder}: deletions
        /// first, then changes and creations in the file's order. The first look (at logon) only
        /// takes the store in.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        List<int[]> Compare()
        {
            List<int[]> changes = new List<int[]>();
            string stamp;
            List<PimItem> now;
            try
            {
                now = Store.Items(out stamp);
            }
            catch (Exception)
            {
                // not readable now (being written, or not well-formed): looked at again next time
                return changes;
            }
            if (stamp == seenStamp)
                return changes;
            Dictionary<string, PimItem> after = new Dictionary<string, PimItem>();
            foreach (PimItem i in now)
                after[i.Folder + "/" + i.ItemId] = i;
            if (seen != null)
            {
                foreach (KeyValuePair<string, PimItem> old in seen)
                    if (!after.ContainsKey(old.Key))
                        changes.Add(new int[] { PIM_ITEM_DELETED_REMOTE, old.Value.ItemId.Oid, old.Value.Folder });
                foreach (PimItem i in now)
                {
                    PimItem old;
                    if (!seen.TryGetValue(i.Folder + "/" + i.ItemId, out old))
                        changes.Add(new int[] { PIM_ITEM_CREATED_REMOTE, i.ItemId.Oid, i.Folder });
                    else if (old.Text != i.Text)
                        changes.Add(new int[] { PIM_ITEM_CHANGED_REMOTE, i.ItemId.Oid, i.Folder });
                }
            }
            seen = after;
            seenStamp = stamp;
            return changes;
        }

        void Notify(int msg, int oid, int folder)
        {
            if (!Registered(folder))
                return;
            Message m = Message.Create(new IntPtr(hwnd), msg, new IntPtr(oid), new IntPtr(folder));
            try
            {
                MessageWindow.SendMessage(ref m);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Pocket Outlook notification: " + e.Message);
            }
        }
    }
}
