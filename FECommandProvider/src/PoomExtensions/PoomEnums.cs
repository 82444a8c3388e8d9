using System;

namespace PoomExtensions
{
    /// <summary>
    /// Default Pocket Outlook folders
    /// </summary>
    internal enum OlDefaultFolders
    {
        /// <summary>
        /// Values must equal the native folder constants.
        /// </summary>
        Calendar = 9,
        Contacts = 10,
        Tasks = 13,
        Cities = 101,
        Infrared = 102
    }

    /// <summary>
    /// Folder notification sources
    /// </summary>
    [Flags]
    internal enum PimFolderNotification
    {
        Remote = 1,
        Local = 2,
        /// <summary>
        /// All is Remote | Local.
        /// </summary>
        All = 3
    }
}
