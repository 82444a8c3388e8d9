// Stand-in for the device's Pocket Outlook (Microsoft.WindowsMobile.PocketOutlook).
// DECLARATIONS ONLY: the store is written by the device stand-in's Pocket Outlook work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

namespace Microsoft.WindowsMobile.PocketOutlook
{
    public class ItemId
    {
        public ItemId(int oid) { throw new NotImplementedException(); }
    }

    public abstract class PimItem
    {
        public ItemId ItemId { get { throw new NotImplementedException(); } }
    }

    public class Contact : PimItem
    {
        public Contact(ItemId id) { throw new NotImplementedException(); }
        public string MobileTelephoneNumber { get { throw new NotImplementedException(); } }
        public string HomeTelephoneNumber { get { throw new NotImplementedException(); } }
        public string Home2TelephoneNumber { get { throw new NotImplementedException(); } }
        public string BusinessTelephoneNumber { get { throw new NotImplementedException(); } }
        public string Business2TelephoneNumber { get { throw new NotImplementedException(); } }
        public Image Picture { get { throw new NotImplementedException(); } }
    }

    public class Task : PimItem
    {
        public Task(ItemId id) { throw new NotImplementedException(); }
        public string Subject { get { throw new NotImplementedException(); } }
        public DateTime StartDate { get { throw new NotImplementedException(); } }
        public DateTime DueDate { get { throw new NotImplementedException(); } }
    }

    public class Appointment : PimItem
    {
        public Appointment(ItemId id) { throw new NotImplementedException(); }
        public string Subject { get { throw new NotImplementedException(); } }
        public DateTime Start { get { throw new NotImplementedException(); } }
        public DateTime End { get { throw new NotImplementedException(); } }
        public string Location { get { throw new NotImplementedException(); } }
    }

    public abstract class PimItemCollection : IEnumerable, IDisposable
    {
        public event ListChangedEventHandler ListChanged;
        public int Count { get { throw new NotImplementedException(); } }
        public int IndexOf(PimItem item) { throw new NotImplementedException(); }
        public void Sort(string property, bool descending) { throw new NotImplementedException(); }
        public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
        public void Dispose() { }
    }

    public class ContactCollection : PimItemCollection
    {
        public Contact this[int index] { get { throw new NotImplementedException(); } }
        public ContactCollection Restrict(string query) { throw new NotImplementedException(); }
    }

    public class TaskCollection : PimItemCollection
    {
        public Task this[int index] { get { throw new NotImplementedException(); } }
        public TaskCollection Restrict(string query) { throw new NotImplementedException(); }
    }

    public class AppointmentCollection : PimItemCollection
    {
        public Appointment this[int index] { get { throw new NotImplementedException(); } }
        public AppointmentCollection Restrict(string query) { throw new NotImplementedException(); }
    }

    public class ContactFolder { public ContactCollection Items { get { throw new NotImplementedException(); } } }
    public class TaskFolder { public TaskCollection Items { get { throw new NotImplementedException(); } } }
    public class AppointmentFolder { public AppointmentCollection Items { get { throw new NotImplementedException(); } } }

    public class OutlookSession : IDisposable
    {
        public ContactFolder Contacts { get { throw new NotImplementedException(); } }
        public TaskFolder Tasks { get { throw new NotImplementedException(); } }
        public AppointmentFolder Appointments { get { throw new NotImplementedException(); } }
        public void Dispose() { }
    }
}

namespace PocketOutlook
{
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

    public class ApplicationClass : Application
    {
        public void Logon(int hwnd) { throw new NotImplementedException(); }
        public void Logoff() { throw new NotImplementedException(); }
        public Folder GetDefaultFolder(OlDefaultFolders folder) { throw new NotImplementedException(); }
    }
}
