// Stand-in for the Windows Mobile device: its registry is Mono's registry. Mono keeps each
// process's registry in memory, so the values that another process (a person's tool, the Today
// screen) writes are read here from the key's store file when that file has changed, and taken
// into this process; RegistryWatch polls a value and calls back when it changes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace BelteNo.Win32API
{
    public static class DeviceRegistry
    {
        static Dictionary<string, DateTime> seen = new Dictionary<string, DateTime>();

        /// <summary>Reads a value; key is a full path such as "HKEY_CURRENT_USER\ControlPanel".</summary>
        public static object Read(string key, string valueName)
        {
            try
            {
                TakeExternalChange(key);
                return Registry.GetValue(key, valueName, null);
            }
            catch
            {
                return null;
            }
        }

        static string StoreFile(string key)
        {
            int slash = key.IndexOf('\\');
            string root = slash < 0 ? key : key.Substring(0, slash);
            string rest = slash < 0 ? "" : key.Substring(slash + 1);
            string store;
            if (root == "HKEY_LOCAL_MACHINE")
                store = "/etc/mono/registry/LocalMachine";
            else if (root == "HKEY_CURRENT_USER")
                store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono/registry/CurrentUser");
            else
                return null;
            return Path.Combine(Path.Combine(store, rest.Replace('\\', '/').ToLowerInvariant()), "values.xml");
        }

        /// <summary>
        /// When the store's file changed since the last look, another process wrote the key: take
        /// its values in and write the key back at once (Mono would write this process's copy of
        /// a changed key three seconds later, over any newer value).
        /// </summary>
        static void TakeExternalChange(string key)
        {
            string file = StoreFile(key);
            if (file == null || !File.Exists(file))
                return;
            DateTime stamp = File.GetLastWriteTimeUtc(file);
            DateTime last;
            lock (seen)
            {
                bool known = seen.TryGetValue(file, out last);
                seen[file] = stamp;
                if (!known || last == stamp)
                    return;
            }
            Dictionary<string, object> stored = StoredValues(file);
            if (stored == null)
            {
                // Read while being written: look again next time.
                lock (seen)
                {
                    seen[file] = last;
                }
                return;
            }
            bool changed = false;
            foreach (KeyValuePair<string, object> v in stored)
            {
                if (!Equals(v.Value, Registry.GetValue(key, v.Key, null)))
                {
                    Registry.SetValue(key, v.Key, v.Value);
                    changed = true;
                }
            }
            if (changed)
            {
                RegistryKey root = key.StartsWith("HKEY_LOCAL_MACHINE") ? Registry.LocalMachine : Registry.CurrentUser;
                using (RegistryKey k = root.OpenSubKey(key.Substring(key.IndexOf('\\') + 1)))
                    k.Flush();
            }
        }

        static Dictionary<string, object> StoredValues(string file)
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                foreach (XmlElement v in doc.DocumentElement.GetElementsByTagName("value"))
                {
                    switch (v.GetAttribute("type"))
                    {
                        case "int": values[v.GetAttribute("name")] = int.Parse(v.InnerText); break;
                        case "qword": values[v.GetAttribute("name")] = long.Parse(v.InnerText); break;
                        case "string": values[v.GetAttribute("name")] = v.InnerText; break;
                    }
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (XmlException)
            {
                return null;
            }
            return values;
        }
    }

    /// <summary>
    /// Watches one registry value (polling) and calls back with the new value when it changes.
    /// </summary>
    public class RegistryWatch : IDisposable
    {
        public delegate void ChangedHandler(object newValue);

        static List<RegistryWatch> watches = new List<RegistryWatch>();
        static Thread poller;
        public const int Interval = 200;

        public readonly string Key;
        public readonly string ValueName;
        ChangedHandler changed;
        string last;

        /// <summary>Key is a full path such as "HKEY_CURRENT_USER\ControlPanel".</summary>
        public RegistryWatch(string key, string valueName, ChangedHandler changed)
        {
            Key = key;
            ValueName = valueName;
            this.changed = changed;
            last = Text(DeviceRegistry.Read(key, valueName));
            lock (watches)
            {
                watches.Add(this);
                if (poller == null)
                {
                    poller = new Thread(Poll);
                    poller.IsBackground = true;
                    poller.Start();
                }
            }
        }

        static string Text(object v)
        {
            if (v == null)
                return null;
            byte[] b = v as byte[];
            if (b != null)
                return BitConverter.ToString(b);
            string[] s = v as string[];
            return s != null ? string.Join("\n", s) : v.ToString();
        }

        static void Poll()
        {
            while (true)
            {
                Thread.Sleep(Interval);
                RegistryWatch[] all;
                lock (watches)
                {
                    all = watches.ToArray();
                }
                foreach (RegistryWatch w in all)
                {
                    object v = DeviceRegistry.Read(w.Key, w.ValueName);
                    string t = Text(v);
                    if (t == w.last)
                        continue;
                    w.last = t;
                    try
                    {
                        w.changed(v);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Registry notification: " + e.Message);
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (watches)
            {
                watches.Remove(this);
            }
        }
    }
}
