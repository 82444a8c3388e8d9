/*
 * Keeps the application folder's widget and command-provider lists in step with the files
 * installed there. GetProviders and GetWidgets read cmd_providers.xml and widgets.xml into
 * dictionaries keyed by Type and UniqueID. The install methods take those dictionaries and update
 * them as they write, so a caller installing several packages in a row sees each earlier install.
 * Both installers validate the def file and the package files before writing, then copy files and
 * rewrite the XML lists. Failures return false or null and leave their message in the shared
 * static LastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using BelteNo.Config;
using BelteNo.Plugins.Interfaces;

namespace BelteNo
{
    /// <summary>
    /// Reads the lists of installed widgets (widgets.xml) and command providers (cmd_providers.xml)
    /// in the application folder, and installs the packages unpacked in a folder (install\temp).
    /// widget_def.xml is one Widget element with the attributes its widgets.xml entry gets (Icon and
    /// Widget name files of the package) and one Provider child (Type, Assembly) per provider DLL it
    /// carries; every other file of the package goes to widgets\UniqueID\, and installed\UniqueID.txt
    /// names those files for the uninstall. provider_def.xml is one Provider element (Type, Assembly).
    /// </summary>
    public class WidgetInstaller
    {
        /// <summary>
        /// Only failure paths assign it and nothing clears it, so it means something only right
        /// after a call returns false or null.
        /// </summary>
        public static string LastError = "";

        /// <summary>
        /// Root attributes a widget_def.xml must carry; Configurator is optional and is not listed.
        /// </summary>
        static string[] Required = { "UniqueID", "FriendlyName", "Version", "Icon", "Widget", "Width", "Height", "IconTop", "IconLeft" };

        /// <summary>
        /// Returns null, with LastError set, when the list cannot be loaded; a repeated Type keeps
        /// the later entry.
        /// </summary>
        public static Dictionary<string, PInfo> GetProviders()
        {
            XmlDocument doc = Load(ConfigProvider.AppPath + "\\cmd_providers.xml");
            if (doc == null)
                return null;
            Dictionary<string, PInfo> providers = new Dictionary<string, PInfo>();
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("Provider"))
            {
                PInfo p = new PInfo();
                p.Type = e.GetAttribute("Type");
                p.AssemblyDll = e.GetAttribute("Assembly");
                // The version comes from the DLL already in the application folder, which is the
                // copy AddProvider compares a package's DLL against.
                VersionInfo.Get(ConfigProvider.AppPath + "\\" + p.AssemblyDll, p);
                providers[p.Type] = p;
            }
            return providers;
        }

        /// <summary>
        /// Returns null when widgets.xml cannot be loaded; a repeated UniqueID keeps the later
        /// entry.
        /// </summary>
        public static Dictionary<string, WInfo> GetWidgets()
        {
            XmlDocument doc = Load(ConfigProvider.AppPath + "\\widgets.xml");
            if (doc == null)
                return null;
            Dictionary<string, WInfo> widgets = new Dictionary<string, WInfo>();
            foreach (XmlElement e in doc.DocumentElement.SelectNodes("Widget"))
            {
                widgets[e.GetAttribute("UniqueID")] = Info(e);
            }
            return widgets;
        }

        /// <summary>
        /// Checks the whole package before anything is written, so a bad one changes nothing.
        /// Replacing an installed widget first lets its configurator know, in a process of its own.
        /// </summary>
        public static bool InstallWidget(string defFile, Dictionary<string, PInfo> providers, Dictionary<string, WInfo> widgets, EventHandler progress)
        {
            string app = ConfigProvider.AppPath;
            string dir = Path.GetDirectoryName(defFile);
            XmlDocument def = Load(defFile);
            // Loading the list up front makes an unreadable widgets.xml fail the install before
            // anything is deleted or copied.
            XmlDocument list = Load(app + "\\widgets.xml");
            if (def == null || list == null)
                return false;
            XmlElement w = def.DocumentElement;
            foreach (string a in Required)
            {
                if (!w.HasAttribute(a))
                {
                    LastError = "Missing " + a + " in " + defFile;
                    return false;
                }
            }
            string id = w.GetAttribute("UniqueID");
            if (!HasFile(dir, w.GetAttribute("Icon"), id) || !HasFile(dir, w.GetAttribute("Widget"), id))
                return false;
            List<PInfo> carried = new List<PInfo>();
            List<string> skip = new List<string>();
            skip.Add("widget_def.xml");
            foreach (XmlElement e in w.SelectNodes("Provider"))
            {
                PInfo p = CheckProvider(e, dir);
                if (p == null)
                    return false;
                carried.Add(p);
                skip.Add(p.AssemblyDll);
            }
            progress(null, EventArgs.Empty);

            string record = app + "\\installed\\" + id + ".txt";
            // On replacement the configurator process is started first, then each file named in
            // the install record is deleted, its path taken relative to the application folder.
            if (widgets.ContainsKey(id))
            {
                // GetAttribute gives an empty string for an absent attribute, so empty means the
                // widget has no configurator.
                if (widgets[id].Configurator != "")
                {
                    // The child strips the first and last characters of the ID, so the quotes
                    // must reach it.
                    ProcessStarter.CreateProcess(app + "\\WInstaller.exe", "-confup \"\\\"" + id + "\\\"\"", null, true);
                }
                if (File.Exists(record))
                {
                    foreach (string f in File.ReadAllLines(record))
                        File.Delete(app + "\\" + f);
                }
            }
            progress(null, EventArgs.Empty);

            // Providers are added only after the old files are gone; AddProvider skips any that is
            // not newer than the installed one.
            foreach (PInfo p in carried)
                AddProvider(p, dir, providers);
            progress(null, EventArgs.Empty);

            List<string> files = new List<string>();
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                // E.g. dir \install\temp and file \install\temp\img\a.png give img\a.png, which is
                // matched against skip and copied to widgets\ID\img\a.png.
                string name = f.Substring(dir.Length + 1);
                if (skip.Contains(name))
                    continue;
                string to = "widgets\\" + id + "\\" + name;
                Directory.CreateDirectory(Path.GetDirectoryName(app + "\\" + to));
                File.Copy(f, app + "\\" + to, true);
                files.Add(to);
            }
            progress(null, EventArgs.Empty);

            // A shallow import copies the root's attributes but not its Provider children, so the
            // widgets.xml entry holds only attributes.
            XmlElement entry = (XmlElement)list.ImportNode(w, false);
            entry.SetAttribute("Icon", "widgets\\" + id + "\\" + w.GetAttribute("Icon"));
            entry.SetAttribute("Widget", "widgets\\" + id + "\\" + w.GetAttribute("Widget"));
            // Replaces the entry with the same UniqueID, keeping one entry per widget across
            // reinstalls.
            SetEntry(list, entry, "UniqueID");
            list.Save(app + "\\widgets.xml");
            // Updating the caller's dictionary lets later installs in the same run treat this
            // widget as installed.
            widgets[id] = Info(entry);
            progress(null, EventArgs.Empty);

            // Written last, the record lists only files under widgets\ID and no provider DLLs, and
            // it is what the next replacement deletes.
            File.WriteAllLines(record, files.ToArray());
            progress(null, EventArgs.Empty);
            return true;
        }

        public static bool InstallProvider(string defFile, Dictionary<string, PInfo> providers, EventHandler progress)
        {
            string dir = Path.GetDirectoryName(defFile);
            XmlDocument def = Load(defFile);
            if (def == null)
                return false;
            PInfo p = CheckProvider(def.DocumentElement, dir);
            if (p == null)
                return false;
            progress(null, EventArgs.Empty);
            AddProvider(p, dir, providers);
            progress(null, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Configurator is "Type, Assembly": the type and the DLL in the application folder that
        /// holds it.
        /// </summary>
        public static IConfigurator GetConfigurator(string uniqueID)
        {
            Dictionary<string, WInfo> widgets = GetWidgets();
            if (widgets == null)
                return null;
            if (!widgets.ContainsKey(uniqueID) || widgets[uniqueID].Configurator == "")
            {
                LastError = "No configurator for " + uniqueID;
                return null;
            }
            // E.g. "Ns.Conf, Conf.dll" gives the type name and " Conf.dll", both trimmed below; a
            // value without a comma fails on c[1] inside the try and yields null.
            string[] c = widgets[uniqueID].Configurator.Split(',');
            try
            {
                Assembly ass = Assembly.LoadFrom(ConfigProvider.AppPath + "\\" + c[1].Trim());
                return (IConfigurator)Activator.CreateInstance(ass.GetType(c[0].Trim(), true));
            }
            catch (Exception e)
            {
                LastError = "Could not load the configurator of " + uniqueID + ": " + e.Message;
                return null;
            }
        }

        /// <summary>
        /// A missing file or bad XML gives null and a LastError naming the file.
        /// </summary>
        static XmlDocument Load(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(fileName);
            }
            catch (Exception e)
            {
                LastError = "Error reading " + fileName + ": " + e.Message;
                return null;
            }
            return doc;
        }

        static WInfo Info(XmlElement e)
        {
            WInfo w = new WInfo();
            w.IconFile = e.GetAttribute("Icon");
            w.WidgetFile = e.GetAttribute("Widget");
            w.Version = e.GetAttribute("Version");
            w.Configurator = e.GetAttribute("Configurator");
            w.FriendlyName = e.GetAttribute("FriendlyName");
            return w;
        }

        static bool HasFile(string dir, string name, string owner)
        {
            if (name == "" || !File.Exists(dir + "\\" + name))
            {
                LastError = "Missing file " + name + " in the package of " + owner;
                return false;
            }
            return true;
        }

        /// <summary>The provider a Provider element names, with its DLL's version; null when bad.</summary>
        static PInfo CheckProvider(XmlElement e, string dir)
        {
            // Type must be non-empty, and Assembly must name a file in the package folder.
            PInfo p = new PInfo();
            p.Type = e.GetAttribute("Type");
            p.AssemblyDll = e.GetAttribute("Assembly");
            if (p.Type == "")
            {
                LastError = "Missing Type on Provider";
                return null;
            }
            if (!HasFile(dir, p.AssemblyDll, p.Type))
                return null;
            VersionInfo.Get(dir + "\\" + p.AssemblyDll, p);
            return p;
        }

        /// <summary>
        /// Copies the DLL and lists it, unless the same Type is installed at the same or a newer
        /// version.
        /// </summary>
        static void AddProvider(PInfo p, string dir, Dictionary<string, PInfo> providers)
        {
            // E.g. installed 1.2.0 and package 1.2.0 return here with nothing written, while
            // package 1.2.1 goes on; a Type not yet listed is added.
            if (providers.ContainsKey(p.Type) && !Newer(p, providers[p.Type]))
                return;
            string list = ConfigProvider.AppPath + "\\cmd_providers.xml";
            XmlDocument doc = new XmlDocument();
            // Reloading from disk on each call keeps entries written by earlier calls in the same
            // run.
            doc.Load(list);
            File.Copy(dir + "\\" + p.AssemblyDll, ConfigProvider.AppPath + "\\" + p.AssemblyDll, true);
            XmlElement entry = doc.CreateElement("Provider");
            entry.SetAttribute("Type", p.Type);
            entry.SetAttribute("Assembly", p.AssemblyDll);
            SetEntry(doc, entry, "Type");
            doc.Save(list);
            providers[p.Type] = p;
        }

        /// <summary>
        /// True only when a is strictly newer, comparing Major, then Minor, then Build; equal
        /// versions give false, and 2.0.0 beats 1.9.9 on Major alone.
        /// </summary>
        static bool Newer(VersionInfo a, VersionInfo b)
        {
            if (a.Major != b.Major)
                return a.Major > b.Major;
            if (a.Minor != b.Minor)
                return a.Minor > b.Minor;
            return a.Build > b.Build;
        }

        /// <summary>Puts entry in place of the list's element with the same key, or at the end.</summary>
        static void SetEntry(XmlDocument list, XmlElement entry, string key)
        {
            // The first element named like entry whose key attribute matches is replaced; entry
            // must belong to list's document, which both callers ensure through CreateElement or
            // ImportNode.
            foreach (XmlElement e in list.DocumentElement.SelectNodes(entry.Name))
            {
                if (e.GetAttribute(key) == entry.GetAttribute(key))
                {
                    list.DocumentElement.ReplaceChild(entry, e);
                    return;
                }
            }
            list.DocumentElement.AppendChild(entry);
        }
    }
}
