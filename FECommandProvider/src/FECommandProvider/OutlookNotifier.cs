/*
 * Turns Pocket Outlook list changes into one FolderChanged event and answers task and appointment
 * queries as pipe-separated strings. Listeners are counted per folder: the first AddNotification
 * for a folder hooks that folder's handler both to the shared session's item list and to the
 * PoomFolderMonitor, and the last matching RemoveNotification unhooks both. The three list
 * handlers and the timer callback each wrap the change with its folder kind and raise
 * FolderChanged with this notifier as sender. GetTasks and GetNextAppointments lock the session
 * object, which is the same object the folder monitor locks while it looks up a changed item.
 * Dispose gives back the shared session reference taken in the constructor.
 */
using System;
using Microsoft.WindowsMobile.PocketOutlook;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using BelteNo;
using PoomExtensions;

namespace FECommandProvider
{
    public class OutlookNotifier : IDisposable
    {
        /// <summary>
        /// Bit flags meant to be combined with |; GetTasks turns Overdued into "&lt;" and DueToday
        /// into "=", so both together give "&lt;=".
        /// </summary>
        [Flags]
        public enum TaskFilter : int
        {
            None = 0,
            DueToday = 1,
            Overdued = 2
        }
        private OutlookSession _session = null;
        /// <summary>
        /// One listener count per folder, indexed by the folder's enum value and only changed while
        /// SyncRoot is held.
        /// </summary>
        private int[] NotifCount = new int[3];
        private object SyncRoot = new object();
        private PoomFolderMonitor _folderMonitor;
        /// <summary>
        /// Built once in the constructor so RemoveNotification and Dispose can detach the very same
        /// delegate instances that AddNotification attached.
        /// </summary>
        private ListChangedEventHandler TaskHandler ;
        private ListChangedEventHandler AppointmentHandler;
        private ListChangedEventHandler ContactHandler;
        private System.Threading.Timer tmr;
        /// <summary>
        /// Backing delegate for FolderChanged; each raising method copies it to a local before the
        /// null check.
        /// </summary>
        private OutlookFolderChangedEventHandler folderChanged;
        public event OutlookFolderChangedEventHandler FolderChanged
        {
            // Synchronized accessors lock on the instance, so two threads subscribing at once
            // can't lose a delegate in the combine.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                folderChanged += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                folderChanged -= value;
            }
        }

        public OutlookNotifier()
        {
            // Takes a reference on the shared session that Dispose gives back through
            // SharedOutlookSession.Release; the folder monitor is built on this same session
            // object.
            _session = SharedOutlookSession.Reference();
            _folderMonitor = new PoomFolderMonitor(_session);
            TaskHandler = new ListChangedEventHandler(TaskItems_ListChanged);
            AppointmentHandler = new ListChangedEventHandler(AppointmentsItems_ListChanged);
            ContactHandler = new ListChangedEventHandler(ContactItems_ListChanged);
            // The due time and period are both infinite, so this timer does not fire until it is
            // changed.
            tmr = new System.Threading.Timer(new TimerCallback(UpdateAppointments), null, Timeout.Infinite, Timeout.Infinite);

        }
        public OutlookSession Session
        {
            get { return _session; }
        }

        //Maintain a reference count because there can be more than one 
        //component that is interested in event notifications
        public void AddNotification(OutlookFolder t)
        {
            

            lock (SyncRoot)
            {
                // Only the 0 to 1 step hooks the events; later calls just count, so three
                // AddNotification calls for one folder need three RemoveNotification calls before
                // it is unhooked.
                NotifCount[(int)t]++;
                if (NotifCount[(int)t] == 1)
                {
                    switch (t)
                    {
                        case OutlookFolder.Appointments:
                            // The same handler then hears changes both from the session's own list
                            // and from the monitor's notification messages.
                            _session.Appointments.Items.ListChanged += AppointmentHandler;
                            _folderMonitor.AppointmentListChanged += AppointmentHandler;
                            break;
                        case OutlookFolder.Tasks:
                            _session.Tasks.Items.ListChanged += TaskHandler;
                            _folderMonitor.TaskListChanged += TaskHandler;
                            break;
                        case OutlookFolder.Contacts:
                            _session.Contacts.Items.ListChanged += ContactHandler;
                            _folderMonitor.ContactListChanged += ContactHandler;
                            break;
                    }
                }
            }
        }

        //Unhand the event if no longer needed
        public void RemoveNotification(OutlookFolder t)
        {
            lock (SyncRoot)
            {
                NotifCount[(int)t]--;
                // Unhooks only when the count comes back to exactly 0.
                if (NotifCount[(int)t] == 0)
                {
                    switch (t)
                    {
                        case OutlookFolder.Appointments:
                            _session.Appointments.Items.ListChanged -= AppointmentHandler;
                            _folderMonitor.AppointmentListChanged -= AppointmentHandler;
                            break;
                        case OutlookFolder.Tasks:
                            _session.Tasks.Items.ListChanged -= TaskHandler;
                            _folderMonitor.TaskListChanged -= TaskHandler;
                            break;
                        case OutlookFolder.Contacts:
                            _session.Contacts.Items.ListChanged -= ContactHandler;
                            _folderMonitor.ContactListChanged -= ContactHandler;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Rewraps the list change as a Tasks folder change; the incoming sender, the session list
        /// or the monitor's collection, is replaced by this notifier.
        /// </summary>
        private void TaskItems_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Copied first, so a last unsubscribe on another thread can't null it after the check.
            OutlookFolderChangedEventHandler handler = folderChanged;
            if (handler != null)
            {
                OutlookFolderChangedEventArgs oa = new OutlookFolderChangedEventArgs(OutlookFolder.Tasks, e);
                handler(this, oa);
            }

        }
        private void AppointmentsItems_ListChanged(object sender, ListChangedEventArgs e)
        {
            OutlookFolderChangedEventHandler handler = folderChanged;
            if (handler != null)
            {
                OutlookFolderChangedEventArgs oa = new OutlookFolderChangedEventArgs(OutlookFolder.Appointments, e);
                handler(this, oa);
            }
            
        }
        private void ContactItems_ListChanged(object sender, ListChangedEventArgs e)
        {
            OutlookFolderChangedEventHandler handler = folderChanged;
            if (handler != null)
            {
                OutlookFolderChangedEventArgs oa = new OutlookFolderChangedEventArgs(OutlookFolder.Contacts, e);
                handler(this, oa);
            }
        }
        /// <summary>
        /// Timer callback; raises an Appointments change whose list arguments are null, so
        /// FolderChanged listeners have to accept a missing ListChangedEventArgs.
        /// </summary>
        private void UpdateAppointments(object o)
        {
            OutlookFolderChangedEventHandler handler = folderChanged;
            if (handler != null)
            {
                OutlookFolderChangedEventArgs oa = new OutlookFolderChangedEventArgs(OutlookFolder.Appointments, null);
                handler(this, oa);
            }
        }
        //Return a string with the incomplete tasks matching the filter
        //Items are formatted as Subject|StartDateTime|DueDate
        //Each item is preceded by a pipe character
        public string GetTasks(TaskFilter f, string format, bool SortByStart)
        {
            
            // A query with no match returns a lone "|"; otherwise each task adds
            // "|Subject|Start|Due", so two tasks A and B give |A|s1|d1|B|s2|d2.
            string s = "";
            // Locks the session itself, the same object PoomFolderMonitor.RaiseEvent locks around
            // its item lookup.
            lock (_session)
            {
                if (format == null)
                    format = "MM/dd/yyyy";
                // Example: f = DueToday | Overdued builds [DueDate] <= "today" AND [Complete] =
                // FALSE, with today written in the current culture's short date format.
                string q = "[DueDate] ";
                if ((f & TaskFilter.Overdued) != TaskFilter.None)
                    q += "<";
                if ((f & TaskFilter.DueToday) != TaskFilter.None)
                    q += "=";

                q += " \"" + DateTime.Now.ToShortDateString() + "\" AND [Complete] = FALSE";
                TaskCollection items = _session.Tasks.Items.Restrict(q);
                if (items.Count == 0)
                {
                    items.Dispose();
                    return "|";
                }

                if (SortByStart)
                {
                    items.Sort("StartDate", false);
                }
                else
                {
                    items.Sort("DueDate", false);
                }
                

                foreach (Task t in items)
                {

                        s += "|" + t.Subject + "|" + t.StartDate.ToString(format) + "|" + t.DueDate.ToString(format);

                    
                }
                // The restricted collection is disposed on both the empty and the normal return
                // path.
                items.Dispose();
            }
            return s;

        }

        //Return a string with the next appointments from now on, at most count of them
        //Items are formatted as Subject|Start|End|Location
        //Each item is preceded by a pipe character
        public string GetNextAppointments(int count, string format)
        {
            string s = "";
            lock (_session)
            {
                if (format == null)
                    format = "MM/dd/yyyy HH:mm";
                // As in GetTasks, the date is quoted in the current culture's format.
                string q = "[Start] >= \"" + DateTime.Now.ToString("g") + "\"";
                AppointmentCollection items = _session.Appointments.Items.Restrict(q);
                if (items.Count == 0)
                {
                    items.Dispose();
                    return "|";
                }
                items.Sort("Start", false);

                int n = 0;
                foreach (Appointment a in items)
                {
                    // n is compared before it is incremented, so with count = 2 items 0 and 1 are
                    // appended and the third pass breaks; count = 0 returns an empty string rather
                    // than "|", and a negative count never matches, so every item is appended.
                    if (n++ == count)
                        break;
                    s += "|" + a.Subject + "|" + a.Start.ToString(format) + "|" + a.End.ToString(format) + "|" + a.Location;
                }
                items.Dispose();
            }
            return s;
        }

        /// <summary>
        /// Detaches the handlers still on the shared session's lists and releases the session
        /// once; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_session != null)
            {
                // Removes the session-list handlers whatever the listener counts are; removing a
                // delegate that was never added leaves the event unchanged.
                _session.Appointments.Items.ListChanged -= AppointmentHandler;
                _session.Tasks.Items.ListChanged -= TaskHandler;
                _session.Contacts.Items.ListChanged -= ContactHandler;
                SharedOutlookSession.Release();
                _session = null;
            }
            if (_folderMonitor != null)
            {
                // Disposing the monitor logs its own POOM application off.
                _folderMonitor.Dispose();
                _folderMonitor = null;
            }
        }
    
    }
}
