/*
 * Receives folder-change notifications from Pocket Outlook through a message window and re-raises
 * them as ListChanged events for contacts, tasks and appointments. The constructor logs a separate
 * POOM application object on with this window's handle; subscribing to one of the three events
 * registers that folder for notifications once, through the folder's IItem property interface.
 * Remote created, changed and deleted messages pass from WndProc to RaiseEvent, which opens the
 * item and finds its index in the monitored OutlookSession while locking that session, then calls
 * the matching handler. Dispose and the finalizer log the internal application off.
 */
using System;
using Microsoft.WindowsCE.Forms;
using System.ComponentModel;
using Microsoft.WindowsMobile.PocketOutlook;
using OL = PocketOutlook;
using BelteNo;

namespace PoomExtensions
{
	/// <summary>
	/// Monitors folders in the POOM for availability of new or changed items.
	/// </summary>
	public class PoomFolderMonitor : MessageWindow, IDisposable
	{
		/// <summary>
		/// Constant for folder registration for a notification.
		/// </summary>
		public const uint PIMPR_FOLDERNOTIFICATIONS = 0x10010013;

        private const int WM_APP = 0x8000;
        /// <summary>
        /// Message ids are offsets from WM_APP; WndProc compares m.Msg against the three REMOTE
        /// values.
        /// </summary>
        private const int PIM_ITEM_CREATED_REMOTE = WM_APP + 0x105;
        private const int PIM_ITEM_DELETED_REMOTE = WM_APP + 0x106;
        private const int PIM_ITEM_CHANGED_REMOTE = WM_APP + 0x107;
        private const int PIM_ITEM_CREATED_LOCAL = WM_APP + 0x100;
        private const int PIM_ITEM_DELETED_LOCAL = WM_APP + 0x101;
        private const int PIM_ITEM_CHANGED_LOCAL = WM_APP + 0x102;
        
        /// <summary>
        /// Separate POOM application used for logon and folder registration; item lookups go
        /// through the monitored OutlookSession instead.
        /// </summary>
        public OL.Application _internalSession = null; // Reference to ApplicationClass 
        private OutlookSession _applicationSession = null; // Reference to monitored session
        
        protected ListChangedEventHandler _contactListChanged;
		protected ListChangedEventHandler _taskListChanged;
		protected ListChangedEventHandler _appointmentListChanged;
		
		// flags for notification registration
		protected bool _contactListNotificationRegistered;
		protected bool _taskListNotificationRegistered;
		protected bool _appointmentListNotificationRegistered;

        /// <summary>
        /// Initializes a new PoomFolderMonitor instance.
        /// </summary>
        /// <param name="applicationSession">Outlook session to monitor.</param>
        public PoomFolderMonitor(OutlookSession applicationSession)
		{
			_applicationSession = applicationSession;
			_internalSession = new OL.ApplicationClass();
			// Passes this message window's handle to Logon; the folder notifications are then
			// handled in WndProc.
			_internalSession.Logon((int)this.Hwnd);
		}
	
		~PoomFolderMonitor()
		{
			InternalDispose();
		}

        /// <summary>
        /// Releases all resources used by the PoomFolderMonitor.
        /// </summary>
        public void Dispose()
		{
            // Destroys the message window, logs off, then suppresses the finalizer so Logoff is
            // not run a second time from it.
            base.Dispose();
			InternalDispose();
			GC.SuppressFinalize(this);
		}
	
		protected void InternalDispose()
		{
			if (_internalSession != null)
			{
				_internalSession.Logoff();
			}
		}

		// Message hook
		// Handles the remote notification responses
		// and calls RaiseEvent to raise the correct event

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg)
			{
				case PIM_ITEM_CREATED_REMOTE:
					RaiseEvent(ListChangedType.ItemAdded, ref m);
					break;
				case PIM_ITEM_CHANGED_REMOTE:
					RaiseEvent(ListChangedType.ItemChanged, ref m);
					break;
				case PIM_ITEM_DELETED_REMOTE:
					RaiseEvent(ListChangedType.ItemDeleted, ref m);
					break;
			}
			
			// Every message, handled or not, still reaches the base window procedure.
			base.WndProc (ref m);
		}
		
		protected void RaiseEvent(ListChangedType changeType, ref Message m)
		{
			ItemId itemId = null;
			int itemIndex = 0;
			PimItemCollection items = null;
			PimItem itemChanged = null;
			ListChangedEventHandler callbackEvent = null;

			// WParam holds the item's object id, which is kept in the event args even when the
			// item can't be opened.
			int itemOid = (int)m.WParam;

			// Message.WParam is the item id; m.LParam is the folder
			if (changeType != ListChangedType.ItemDeleted)
			{
				try
				{
					itemId = new ItemId(itemOid);
				}
				catch
				{
					// An id that no longer opens as an item is reported as deleted, with no item
					// and index -1.
					changeType = ListChangedType.ItemDeleted;
				}

			}
			
			// OutlookNotifier passes its own session in here, so this is the same lock its queries
			// take.
			lock(_applicationSession)
			{
				switch ((OlDefaultFolders)(int)m.LParam)
				{
					case OlDefaultFolders.Tasks:
						items = _applicationSession.Tasks.Items;
						itemChanged = (itemId != null) ? new Task(itemId) : null;
						callbackEvent = _taskListChanged;
						break;
					case OlDefaultFolders.Contacts:
						items = _applicationSession.Contacts.Items;
						itemChanged = (itemId != null) ? new Contact(itemId) : null;
						callbackEvent = _contactListChanged;
						break;
					case OlDefaultFolders.Calendar:
						items = _applicationSession.Appointments.Items;
						itemChanged = (itemId != null) ? new Appointment(itemId) : null;
						callbackEvent = _appointmentListChanged;
						break;
					// An unknown folder leaves items and callbackEvent null, so the args are built
					// but no handler is called.
					default:
						break;
				}

				// The index is -1 for deletions and unknown folders; otherwise it is IndexOf's
				// position in the session's collection.
				itemIndex = (itemChanged != null) ? items.IndexOf(itemChanged) : -1;
			}
			ListChangedEventArgs args = new PoomFolderMonitorListChangedEventArgs(
				changeType, itemIndex, itemChanged, itemOid
				);
			if (callbackEvent != null)
			{
				// The session's item collection, not this monitor, is passed as sender.
				callbackEvent(items, args);
			}
		}
		
		// event handling -> notification registration

		public event ListChangedEventHandler ContactListChanged
		{
			add
			{
				// The first subscription registers the folder once; removing handlers does not
				// unregister it. The task and appointment events follow the same pattern.
				if (!_contactListNotificationRegistered)
				{
					RegisterForNotification(OL.OlDefaultFolders.olFolderContacts);
					_contactListNotificationRegistered = true;
				}
				_contactListChanged += value;
			}
			remove
			{
				_contactListChanged -= value;
			}
		}
		
		public event ListChangedEventHandler TaskListChanged
		{
			add
			{
				if (!_taskListNotificationRegistered)
				{
					RegisterForNotification(OL.OlDefaultFolders.olFolderTasks);
					_taskListNotificationRegistered = true;
				}
				_taskListChanged += value;
			}
			remove
			{
				_taskListChanged -= value;
			}
		}

		public event ListChangedEventHandler AppointmentListChanged
        {
            add
            {
				if (!_appointmentListNotificationRegistered)
				{
					RegisterForNotification(OL.OlDefaultFolders.olFolderCalendar);
					_appointmentListNotificationRegistered = true;
				}
				_appointmentListChanged += value;
            }
            remove
            {
				_appointmentListChanged -= value;
            }
        }

		// This is the handler that registers for notifications using IItem

		private void RegisterForNotification(OL.OlDefaultFolders folderId)
		{
			OL.IItem item = null;
            OL.Folder folder = _internalSession.GetDefaultFolder(folderId); // IPOutlookApp

			OL._CEPROPVAL propertyValue;
			propertyValue = new OL._CEPROPVAL();
			// Sets one property on the folder object, with ulVal 1 and every other field zeroed.
			propertyValue.propid = PoomFolderMonitor.PIMPR_FOLDERNOTIFICATIONS;
			propertyValue.ulVal = 1; // enable
			propertyValue.wFlags = 0;
			propertyValue.wLenData = 0;
			propertyValue.padding = 0;

			try
            {
                item = (OL.IItem)folder; // cast the folder to an item
				// Any failure, including a folder that doesn't cast to IItem, is shown in a
				// message box and not rethrown; the calling add accessor sets its registered flag
				// afterwards in either case.
				item.SetProps(0x00, 0x01, ref propertyValue);
			}
		
			catch (Exception ex)
			{
				FMessageBox.Show(ex.Message);
			}
		}
	}
}
