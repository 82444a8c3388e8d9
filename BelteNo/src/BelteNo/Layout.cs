/*
 * Keeps a named set of widget positions, each a string X and Y keyed by widget name, plus a
 * background file name. A Hashtable gives lookup by name, while a linked list keeps the same
 * entries in the order they were last placed. Each WidgetLayout holds its own list node, so it can
 * be unlinked without a search. Every method takes the same lock on the table, so the two
 * structures change together. The layout is saved to and loaded from an XML file under the
 * application's layouts folder, and can be flattened into one semicolon-separated string.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BelteNo
{
    public class WidgetsLayout
    {
        public string Name;

        public bool Contains(string WidgetName)
        {
            lock (tbl.SyncRoot)
            {
                return tbl.ContainsKey(WidgetName);
            }
        }

        private Hashtable tbl = new Hashtable(10);
        /// <summary>
        /// Holds the same entries as tbl, ordered from least to most recently placed. Preserve and
        /// GenerateApply emit them in this order.
        /// </summary>
        private LinkedList<WidgetLayout> zIndex = new LinkedList<WidgetLayout>();

        public string BackgroundFile = "";
        /// <summary>
        /// Written unchanged as the second field of GenerateApply's output; nothing here parses it.
        /// </summary>
        public string set = "0";

        public WidgetsLayout(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Stores the new position and moves the widget to the end of zIndex. Returns false when
        /// the name had no entry and one was created, and true when an existing entry was moved.
        /// </summary>
        public bool Changed(string WidgetName, string x, string y)
        {
            bool newLayout = true;
            WidgetLayout wl;
            lock (tbl.SyncRoot)
            {
                wl = (WidgetLayout)tbl[WidgetName];
                if (wl == null)
				{
					newLayout = false;
                    wl = new WidgetLayout();
                    tbl[WidgetName] = wl;
                    wl.Name = WidgetName;
                    wl.zIndexNode = zIndex.AddLast(wl);
                }
                else
				{
                    // Unlinking and re-adding the entry puts a moved widget last in the order.
                    zIndex.Remove(wl.zIndexNode);
                    wl.zIndexNode = zIndex.AddLast(wl);
                }
                wl.X = x;
                wl.Y = y;
            }
            return newLayout;
        }
        /// <summary>
        /// Unknown names are ignored. The node reference is cleared so the removed entry keeps no
        /// link into the list.
        /// </summary>
        public void Remove(string WidgetName)
        {
            lock (tbl.SyncRoot)
            {
                WidgetLayout wl = (WidgetLayout)tbl[WidgetName];
                if (wl != null)
                {
                    tbl.Remove(WidgetName);
                    zIndex.Remove(wl.zIndexNode);
                    wl.zIndexNode = null;
                }
            }
        }
		public WidgetLayout Get(string WidgetName)
		{
			lock(tbl.SyncRoot)
			{
				return (WidgetLayout)tbl[WidgetName];
			}
		}
        /// <summary>
        /// Writes one WidgetLayout element per entry in zIndex order, then a Background element, to
        /// appPath\layouts\Name.xml in UTF-8. Errors are shown in a message box instead of thrown,
        /// and the writer is closed in every case.
        /// </summary>
        public void Preserve(string appPath)
        {
            lock (tbl.SyncRoot)
            {
                XmlTextWriter tw = null;
                try
                {
                    tw = new XmlTextWriter(appPath + "\\layouts\\" + Name + ".xml",System.Text.Encoding.UTF8);
                    tw.WriteStartDocument();
                    tw.WriteStartElement("Layout");
                    foreach (WidgetLayout wl in zIndex)
                    {
						tw.WriteStartElement("WidgetLayout");
						tw.WriteAttributeString("Name", wl.Name);
						tw.WriteAttributeString("X", wl.X);
						tw.WriteAttributeString("Y", wl.Y);
						tw.WriteEndElement();
                    }
					tw.WriteStartElement("Background");
					tw.WriteAttributeString("FileName", BackgroundFile);
					tw.WriteEndElement();
                    
                    tw.WriteEndElement();
                }
                catch (System.Exception ex)
                {
                    FMessageBox.Show("WidgetLayout Error: " + ex.Message);
                }
                finally
                {
                    if (tw != null)
                    {
                        tw.Close();
                    }
                }
            }
        }
        /// <summary>
        /// The old entries are dropped before the file is checked, so a missing file leaves the
        /// layout empty and returns false. A read error shows a message, keeps whatever was read
        /// before it, and still returns true.
        /// </summary>
        public bool Load(string appPath)
        {
            lock (tbl.SyncRoot)
            {
                if (zIndex.Count != 0)
                {
                    while (zIndex.First != null)
                    {
                        zIndex.First.Value.zIndexNode = null;
                        zIndex.RemoveFirst();
                    }
                    tbl.Clear();
                }
                if (!File.Exists(appPath + "\\layouts\\" + Name + ".xml"))
                {
                    return false;
                }
                XmlTextReader tr = null;
                WidgetLayout wl;
                try
                {
                    tr = new XmlTextReader(appPath + "\\layouts\\" + Name + ".xml");
                    tr.XmlResolver = null;
                    while (tr.Read() && !tr.EOF)
                    {
                        wl = new WidgetLayout();
                        if (tr.Name == "WidgetLayout" && tr.NodeType == XmlNodeType.Element)
                        {
                            tr.MoveToAttribute("Name");
                            wl.Name = tr.Value;
                            tr.MoveToAttribute("X");
                            wl.X = tr.Value;
                            tr.MoveToAttribute("Y");
                            wl.Y = tr.Value;
                            // Entries are appended in file order, so the saved order is restored.
                            wl.zIndexNode = zIndex.AddLast(wl);
                            tbl[wl.Name] = wl;
                        }
                        else if(tr.Name == "Background" && tr.NodeType== XmlNodeType.Element)
						{
							tr.MoveToAttribute("FileName");
							BackgroundFile = tr.Value;
						}
                    }
                }
                catch
                {
                    FMessageBox.Show("Error reading " + appPath + "\\layouts\\" + Name + ".xml");
                }
                finally
                {
                    if (tr != null)
                    {
                        tr.Close();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Example: background bg.png, set 0 and one widget clock at 10,20 give
        /// bg.png;0;clock;10;20. An empty layout gives just bg.png;0.
        /// </summary>
        public string GenerateApply()
        {
            string ret;
            lock (tbl.SyncRoot)
            {
                ret = BackgroundFile + ";" + set;
                foreach (WidgetLayout wl in zIndex)
                {
                    ret += ";" + wl.Name + ";" + wl.X + ";" + wl.Y;
                }
            }
            return ret;
        }
    }
    public class WidgetLayout
    {
        public string X;
        public string Y;
        public string Name;
        /// <summary>
        /// This widget's node in its owner's zIndex, or null once it has been removed or cleared.
        /// </summary>
        public LinkedListNode<WidgetLayout> zIndexNode;
    }
}
