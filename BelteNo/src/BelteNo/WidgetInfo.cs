/*
 * Plain public-field records describing widget files, version and display name, plus a plugin
 * entry.
 */
using System;

namespace BelteNo
{
    public class WInfo
    {
        public string IconFile;
        public string WidgetFile ;
        public string Version;
        public string Configurator;
        public string FriendlyName;
    }

    /// <summary>
    /// Adds assembly and type strings to VersionInfo.
    /// </summary>
    public class PInfo:VersionInfo
    {
        public string AssemblyDll;
        public string Type;
    }
}
