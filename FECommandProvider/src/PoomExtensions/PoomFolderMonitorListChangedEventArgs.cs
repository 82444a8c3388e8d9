using System.ComponentModel;
using Microsoft.WindowsMobile.PocketOutlook;

namespace PoomExtensions
{
    /// <summary>
    /// A list change from a remote notification, with the item (null when it is gone) and its oid.
    /// </summary>
    public class PoomFolderMonitorListChangedEventArgs : ListChangedEventArgs
    {
        public PimItem Item;
        public int ItemOid;

        public PoomFolderMonitorListChangedEventArgs(ListChangedType type, int index, PimItem item, int itemOid)
            : base(type, index)
        {
            Item = item;
            ItemOid = itemOid;
        }
    }
}
