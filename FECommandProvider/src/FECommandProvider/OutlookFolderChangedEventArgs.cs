using System;
using System.ComponentModel;

namespace FECommandProvider
{
    /// <summary>
    /// The folder that changed and the list change; Args is null for a timed refresh.
    /// </summary>
    public class OutlookFolderChangedEventArgs : EventArgs
    {
        public OutlookFolder Folder;
        public ListChangedEventArgs Args;

        public OutlookFolderChangedEventArgs(OutlookFolder folder, ListChangedEventArgs args)
        {
            Folder = folder;
            Args = args;
        }
    }
}
