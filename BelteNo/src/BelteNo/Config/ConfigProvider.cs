/*
 * Reads and writes string settings stored as Set elements in small XML files. ConfigProvider works
 * on any file the caller names, uses a WConfig root, stores keys in lower case and runs its calls
 * one at a time under a shared lock. It also resolves AppPath, the folder of the running module,
 * which MainConfigProvider and Vibrator use to build file paths. MainConfigProvider works on
 * settings.xml in AppPath, uses a Settings root and keeps keys as given. Between Begin and End,
 * its SetConfig and GetConfig share one loaded document, and End writes it back only when Begin
 * was given true. Outside such a batch, each call loads the file itself and SetConfig saves at
 * once.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
namespace BelteNo.Config
{
    public class ConfigProvider
    {
        private static string _AppPath = null;
        /// <summary>
        /// Computed from the first module's full path on the first read and then cached. Setting it
        /// overrides that folder, and setting null makes the next read compute it again.
        /// </summary>
        public static string AppPath
        {
            get
            {
                if (_AppPath == null)
                _AppPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName); 
                return _AppPath;
            }
            set
            {
                _AppPath = value;
            }
        }

        /// <summary>
        /// The one lock shared by SaveConfig, RemoveConfig and GetConfig, so within the process
        /// these calls run one at a time.
        /// </summary>
        public static object SyncRoot = new object();
        public static void SaveConfig(string fileName, string key, string value)
        {
            lock (SyncRoot)
            {
                XmlDocument doc = null;
                XmlNode node = null;

                try
                {
                    doc = new XmlDocument();
                    // A missing file starts from an empty WConfig root, so the first save creates
                    // the file.
                    if (File.Exists(fileName))
                        doc.Load(fileName);
                    else
                        doc.LoadXml("<WConfig></WConfig>");
        				
                    // Keys are lowercased here and in RemoveConfig and GetConfig, so lookup
                    // ignores case: saving "Led" and reading "LED" both use the key "led".
                    node = doc.DocumentElement.SelectSingleNode("/WConfig/Set[@key='" + key.ToLower() + "']");

                    if (node == null)
                    {
                        XmlElement ele = doc.CreateElement("Set");
                        ele.Attributes.Append(doc.CreateAttribute("key"));
                        ele.Attributes.Append(doc.CreateAttribute("value"));
                        ele.Attributes["key"].Value = key.ToLower();
                        node = ele;
                        doc.DocumentElement.AppendChild(ele);
                    }

                    // A new Set is created with an empty value attribute, and this line fills it
                    // in for new and existing nodes alike.
                    node.Attributes["value"].Value = value;
                    // Each call rewrites the whole file.
                    doc.Save(fileName);   
                }
                finally
                {
                    
                }
            }
        }

        public static void RemoveConfig(string fileName, string key)
        {
            lock (SyncRoot)
            {
                XmlDocument doc = null;
                XmlNode node, parent;

                try
                {
                    doc = new XmlDocument();
                    // With no file there is nothing to remove, so the method returns without
                    // creating one.
                    if (File.Exists(fileName))
                        doc.Load(fileName);
                    else
                        return;

                    node = doc.DocumentElement.SelectSingleNode("/WConfig/Set[@key='" + key.ToLower() + "']");

                    // The file is saved only when a matching Set was removed; otherwise it is left
                    // as it was.
                    if (node != null)
                    {
                        parent = node.ParentNode;
                        parent.RemoveChild(node);
                        doc.Save(fileName);
                    }

                }
                finally
                {

                }
            }
        }

        public static string GetConfig(string fileName, string key)
        {
            lock (SyncRoot)
            {
                // Streams the file with a forward-only reader instead of loading a whole document,
                // and returns the value of the first Set whose key matches. A missing file, a
                // parse error and no match all end in the empty string, because the catch swallows
                // the exception and control falls through to the final return.
                XmlTextReader r = null;

                try
                {
                    r = new XmlTextReader(fileName);

                    while (r.Read())
                    {
                        if (r.EOF)
                            break;
                        if (r.Name == "Set" && r.NodeType == XmlNodeType.Element)
                        {
                            r.MoveToAttribute("key");
                            if (r.Value == key.ToLower())
                            {
                                r.MoveToAttribute("value");
                                return r.Value;
                            }
                        }
                    }
                }
                catch { }
                finally
                {
                    // Close runs on every path, including the early return inside the loop.
                    if (r != null)
                        r.Close();
                }

            }
            return "";
        }
    }

    /// <summary>
    /// Unlike ConfigProvider, it takes no lock and matches the Name attribute against the key with
    /// its exact case.
    /// </summary>
    public class MainConfigProvider
    {
        /// <summary>
        /// The shared document of a Begin/End batch; it is null outside a batch.
        /// </summary>
        static XmlDocument OpenDoc = null;
        static bool updating = false;
        
        public static void Begin(bool update)
        {
            // A second Begin before End replaces the shared document and drops its unsaved
            // changes.
            OpenDoc = new XmlDocument();
            if (File.Exists(ConfigProvider.AppPath + "\\settings.xml"))
                OpenDoc.Load(ConfigProvider.AppPath + "\\settings.xml");
            else
                OpenDoc.LoadXml("<Settings></Settings>");
            updating = update;
        }

        public static void End()
        {
            // Changes made in a batch opened with false are discarded here, because only an
            // updating batch saves.
            if (OpenDoc != null && updating)
                OpenDoc.Save(ConfigProvider.AppPath + "\\settings.xml");
            OpenDoc = null;
            updating = false;
        }

        public static void SetConfig(string key, string value) {

            XmlDocument doc = null;

            if (OpenDoc == null)
            {
                doc = new XmlDocument();
                if (File.Exists(ConfigProvider.AppPath + "\\settings.xml"))
                    doc.Load(ConfigProvider.AppPath + "\\settings.xml");
                else
                    doc.LoadXml("<Settings></Settings>");
            }
            else
            {
                doc = OpenDoc;
            }

            XmlNode node = doc.DocumentElement.SelectSingleNode("/Settings/Set[@Name='" + key + "']");

            if (node == null)
            {
                XmlElement ele = doc.CreateElement("Set");
                ele.Attributes.Append(doc.CreateAttribute("Name"));
                ele.Attributes.Append(doc.CreateAttribute("Value"));
                ele.Attributes["Name"].Value = key;
                node = ele;
                doc.DocumentElement.AppendChild(ele);
            }

            node.Attributes["Value"].Value = value;

            // Saves only outside a batch; inside one, the change waits for End.
            if (OpenDoc == null)
                doc.Save(ConfigProvider.AppPath + "\\settings.xml");
        }
        public static string GetConfig(string key)
        {
            XmlDocument doc = null;

            if (OpenDoc == null)
            {
                doc = new XmlDocument();
                if (File.Exists(ConfigProvider.AppPath + "\\settings.xml"))
                    doc.Load(ConfigProvider.AppPath + "\\settings.xml");
                else
                    doc.LoadXml("<Settings></Settings>");
            }
            else
            {
                doc = OpenDoc;
            }

            XmlNode node = doc.DocumentElement.SelectSingleNode("/Settings/Set[@Name='" + key + "']");
            // A missing key or a missing file yields the empty string.
            string r = "";
            
            if (node != null)
                r = node.Attributes["Value"].Value;
            return r;
        }
    }
}
