using System;
using System.Collections.Generic;
using BelteNo.Plugins.Interfaces;

namespace BelteNo
{
    /// <summary>
    /// DECLARATIONS ONLY: the installer is written by the installer work.
    /// </summary>
    public class WidgetInstaller
    {
        public static string LastError = "";

        public static Dictionary<string, PInfo> GetProviders() { throw new NotImplementedException(); }
        public static Dictionary<string, WInfo> GetWidgets() { throw new NotImplementedException(); }
        public static bool InstallWidget(string defFile, Dictionary<string, PInfo> providers, Dictionary<string, WInfo> widgets, EventHandler progress) { throw new NotImplementedException(); }
        public static bool InstallProvider(string defFile, Dictionary<string, PInfo> providers, EventHandler progress) { throw new NotImplementedException(); }
        public static IConfigurator GetConfigurator(string uniqueID) { throw new NotImplementedException(); }
    }
}
