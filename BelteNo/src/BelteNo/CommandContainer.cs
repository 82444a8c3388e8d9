/*
 * Dispatches named commands to plugin providers and forwards events, variables and widget drops
 * and closes to a Flash control, raising WidgetDropped, WidgetMoved or WidgetClosed from the
 * widget layout of the owning FEWidgetsControl. Load creates providers from an XML list and passes
 * each to Register, which maps command names to providers. Initialize then starts those loaded
 * providers once. Each forwarding method first checks the control's state under its StateLock;
 * when the state asks for deferral and ReloadOnDeactivate is set, the call is queued and the
 * control asked to Activate, and Activated replays the queue in order. Registry read and write
 * helpers are also offered to providers.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BelteNo.Plugins.Interfaces;
using System.Windows.Forms;
using System.Reflection;
using HostingLibrary;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelteNo
{
    public class CommandsContainer : ICommandsContainer
    {
        /// <summary>
        /// Target of every CallFunction and SetVariable call below, made while holding SynchRoot.
        /// </summary>
        IFlashControl               _FlashControl;
        /// <summary>
        /// Command name to provider. Register overwrites, so the last provider registered for a
        /// name wins.
        /// </summary>
        private Hashtable           tbl = new Hashtable(20);
        /// <summary>
        /// Only providers created by Load; Initialize starts them and then empties the list.
        /// </summary>
        private List<ICommandProvider> AllProviders = new List<ICommandProvider>();
        /// <summary>
        /// Providers whose Commands is null; they receive no commands through HandleCommand.
        /// </summary>
        private List<ICommandProvider> EventProviders = new List<ICommandProvider>();
        private string              _AppPath;
        private FEWidgetsControl    _Control;

        /// <summary>
        /// Serialises calls into the Flash control made by RaiseEvent, DropWidget, SetVariable and
        /// CloseWidget; exposed so outside callers can take the same lock.
        /// </summary>
        private object _SynchRoot = new object();

        public object SynchRoot
        {
            get
            {
                return _SynchRoot;
            }
        }

        public CommandsContainer(IFlashControl _FlashControl, string appPath, FEWidgetsControl ctrl)
        {
            this._FlashControl = _FlashControl;
            this._AppPath = appPath;
            this._Control = ctrl;
        }

        /// <summary>
        /// The Synchronized accessors lock on this instance, so subscribing and unsubscribing from
        /// several threads does not lose handlers.
        /// </summary>
        private WidgetEventHandler _WidgetDropped;
        public event WidgetEventHandler WidgetDropped
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _WidgetDropped += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _WidgetDropped -= value; }
        }

        private WidgetEventHandler _WidgetMoved;
        public event WidgetEventHandler WidgetMoved
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _WidgetMoved += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _WidgetMoved -= value; }
        }

        private WidgetEventHandler _WidgetClosed;
        public event WidgetEventHandler WidgetClosed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { _WidgetClosed += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { _WidgetClosed -= value; }
        }

        public int CurrentLayoutSet
        {
            get
            {
                return _Control.CurrentLayoutSet;
            }
        }

        /// <summary>
        /// Disposes each provider reachable through the command table; a provider registered under
        /// several command names is visited once per name.
        /// </summary>
        public void Dispose()
        {
            this._Control = null;
            this._FlashControl = null;
            foreach (ICommandProvider p in tbl.Values)
            {
                p.Dispose();
                p.Container = null;
            }
            tbl.Clear();
            tbl = null;
            EventProviders.Clear();
        }

        public string AppPath
        {
            get
            {
                return _AppPath;
            }
        }
        

        
        /// <summary>
        /// Sets Container before reading Commands. A null array marks an event provider. An empty
        /// array registers nothing and is not added to EventProviders either.
        /// </summary>
        public void Register(ICommandProvider provider)
        {
            provider.Container = this;
            string[] cms = provider.Commands;

            if (cms != null)
            {
                foreach (string s in cms)
                {
                    tbl[s] = provider;
                }
            }
            else
            {
                EventProviders.Add(provider);
            }
        }

        /// <summary>
        /// Each enabled Provider element needs Type and Assembly attributes, with the assembly file
        /// resolved under assPath. A bad element shows a message and is skipped. A read error in
        /// the XML itself ends the whole scan.
        /// </summary>
        public void Load(string fileName, string assPath)
        {
            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(fileName);
                // Stops the reader from resolving external resources named in the file.
                reader.XmlResolver = null;

                while (reader.Read() && !reader.EOF)
                {
                    if (reader.Name == "Provider" && reader.NodeType == XmlNodeType.Element)
                    {
                        // Disabled is compared case-insensitively, so "True" and "TRUE" also skip
                        // the element.
                        if (reader.MoveToAttribute("Disabled") && reader.Value.ToLower() == "true")
                            continue;

                        if (!reader.MoveToAttribute("Type"))
                        {
                            FMessageBox.Show("Missing Type on Provider definition. Line:" + reader.LineNumber);
                            continue;
                        }
                        string type = reader.Value;

                        if (!reader.MoveToAttribute("Assembly"))
                        {
                            FMessageBox.Show("Missing Assembly on Provider definition. Line:" + reader.LineNumber);
                            continue;
                        }

                        try
                        {
                            // The file is assPath joined with a backslash, for example assPath
                            // "\Program\Plugins" and Assembly "A.dll" give
                            // "\Program\Plugins\A.dll".
                            Assembly ass = Assembly.LoadFrom(assPath + "\\" + reader.Value);
                            if (ass == null)
                            {
                                FMessageBox.Show("Could not Load Assembly on Provider definition. Line:" + reader.LineNumber);
                                continue;
                            }
                            // With throwOnError false an unknown type name yields null;
                            // CreateInstance then throws, and the catch below reports it. A type
                            // that is not an ICommandProvider fails at the cast and is reported
                            // the same way.
                            Type t = ass.GetType(type, false);
                            ICommandProvider p = (ICommandProvider)Activator.CreateInstance(t);
                            // Added before Register so that Initialize also reaches providers
                            // whose Commands is null.
                            AllProviders.Add(p);
                            Register(p);
                        }
                        catch (Exception e)
                        {
                            FMessageBox.Show("LOAD:" + e.Message);
                        }
                    }
                }
            }
            catch
            {
                FMessageBox.Show("Error reading " + fileName);
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// True when the control's state is none of Starting, Activated, Activating2 or
        /// SuspendPending2, meaning the Flash side should not be called yet; callers must hold
        /// _Control.StateLock.
        /// </summary>
        private bool Enqueue()
        {
            return _Control.State != ControlState.Starting &&
                _Control.State != ControlState.Activated &&
                _Control.State != ControlState.Activating2 &&
                _Control.State != ControlState.SuspendPending2;
        }

        /// <summary>
        /// Unlike the other forwarding methods, this one also runs a command at once while the
        /// control is Suspending. Activate is called after the lock is released.
        /// </summary>
        public void HandleCommand(string cmd, string arg)
        {
            Log.Write("CommandContainer: HandleCommand");
            bool dopending = false;
            lock (_Control.StateLock)
            {
                Log.Write("CommandContainer: Locked");
                if (Enqueue() && _Control.State != ControlState.Suspending && _Control.ReloadOnDeactivate)
                {
                    PendingActions.AddLast(new DeactivatedAction(DeactivatedActionType.HandleCommand, new object[] { cmd, arg }));
                    dopending = true;
                    Log.Write("CommandContainer: AddPending HandleCommand");
                }
                Log.Write("CommandContainer: Out");
            }

            if (dopending)
            {
                _Control.Activate();
            }
            else
            {
                // Runs without SynchRoot; the provider decides its own locking.
                if (tbl[cmd] != null)
                {
                    ((ICommandProvider)tbl[cmd]).DoCommand(cmd, arg);
                }
                else
                    FMessageBox.Show("NO HANDLER: " + cmd);
            }
        }


        /// <summary>
        /// Sends name and param as one tab-separated argument, for example "Tick" and "5" become
        /// "Tick\t5".
        /// </summary>
        public void RaiseEvent(string name, string param)
        {
            Log.Write("CommandContainer: RaiseEvent");
            bool dopending = false;
            lock (_Control.StateLock)
            {
                Log.Write("CommandContainer: Locked");
                if (Enqueue() && _Control.ReloadOnDeactivate)
                {
                    PendingActions.AddLast(new DeactivatedAction(DeactivatedActionType.RaiseEvent, new object[] { name, param }));
                    dopending = true;
                    Log.Write("CommandContainer: AddPending RaiseEvent");
                }
                Log.Write("CommandContainer: Out");
            }

            if (dopending)
            {
                _Control.Activate();
            }
            else
            {
                lock (SynchRoot)
                {
                    _FlashControl.CallFunction("RaiseEvent", name + "\t" + param);
                }
            }
        }

        /// <summary>
        /// A frame of -1 is passed along when the caller gives none.
        /// </summary>
        public void DropWidget(string uniqueID, float x, float y)
        {
            DropWidget(uniqueID, x, y, -1);
        }


        /// <summary>
        /// Sends "id;x;y;frame" to Flash, for example "clock", 12.5, 40 and -1 give
        /// "clock;12.5;40;-1".
        /// </summary>
        public void DropWidget(string uniqueID, float x, float y, int frame)
        {
            Log.Write("CommandContainer: DropWidget");
            bool dopending = false;
            lock (_Control.StateLock)
            {
                Log.Write("CommandContainer: Locked");
                if (Enqueue() && _Control.ReloadOnDeactivate)
                {
                    // x and y are boxed as float and frame as int; Activated unboxes them with
                    // these exact types, so the types must match on both sides.
                    PendingActions.AddLast(new DeactivatedAction(DeactivatedActionType.DropWidget, new object[] { uniqueID, x, y, frame }));
                    dopending = true;
                    Log.Write("CommandContainer: AddPending DropWidget");
                }
                Log.Write("CommandContainer: Out");
            }

            if (dopending)
            {
                _Control.Activate();
            }
            else
            {
            
                lock (SynchRoot)
                {
                    // Coordinates are formatted invariant, as CurrentCoords parses them.
                    _FlashControl.CallFunction("DropWidget", uniqueID + ";" + x.ToString(CultureInfo.InvariantCulture) + ";" + y.ToString(CultureInfo.InvariantCulture)+";"+frame.ToString());
                    // Layout entries are keyed by the widget id plus "W", the same key that
                    // IsOpen, CurrentCoords and CloseWidget use. Changed chooses between
                    // WidgetMoved and WidgetDropped.
                    if (_Control.CurrentLayout.Changed(uniqueID + "W", x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture)))
                    {
                        RiseWidgetMoved(uniqueID, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture));
                    }
                    else
                        RiseWidgetDropped(uniqueID, x.ToString(CultureInfo.InvariantCulture), y.ToString(CultureInfo.InvariantCulture));
                }
            }

        }

        public void SetVariable(string varName, string value)
        {
            Log.Write("CommandContainer: SetVariable");
            bool dopending = false;
            lock (_Control.StateLock)
            {
                Log.Write("CommandContainer: Locked");
                if (Enqueue() && _Control.ReloadOnDeactivate)
                {
                    PendingActions.AddLast(new DeactivatedAction(DeactivatedActionType.SetVariable, new object[] { varName, value }));
                    dopending = true;
                    Log.Write("CommandContainer: AddPending SetVariable");
                }
                Log.Write("CommandContainer: Out");
            }

            if (dopending)
            {
                _Control.Activate();
            }
            else
            {
                lock (SynchRoot)
                {
                    _FlashControl.SetVariable(varName, value);
                }
            }
        }

        /// <summary>
        /// WidgetClosed is raised only when the layout still holds the widget's entry after the
        /// Flash call.
        /// </summary>
        public void CloseWidget(string uniqueID)
        {
            Log.Write("CommandContainer: CloseWidget");
            bool dopending = false;
            lock (_Control.StateLock)
            {
                Log.Write("CommandContainer: Locked");
                if (Enqueue() && _Control.ReloadOnDeactivate)
                {
                    PendingActions.AddLast(new DeactivatedAction(DeactivatedActionType.CloseWidget, new object[] { uniqueID }));
                    dopending = true;
                    Log.Write("CommandContainer: AddPending CloseWidget");
                }
                Log.Write("CommandContainer: Out");
            }

            if (dopending)
            {
                _Control.Activate();
            }
            else
            {
                lock (SynchRoot)
                {
                    _FlashControl.CallFunction("CloseWidget", uniqueID);
                    if (_Control.CurrentLayout.Contains(uniqueID + "W"))
                    {
                        RiseWidgetClosed(uniqueID);
                    }
                }
            }
        }

        /// <summary>
        /// The value is written with the kind already stored under name. Binary takes two hex
        /// digits per byte. DWord and QWord are parsed as invariant-culture decimal numbers; any
        /// other kind stores the string as given.
        /// </summary>
        public void SetRegistryValue(RegistryKey k, string name, string value)
        {
            RegistryValueKind vt = k.GetValueKind(name);
            switch (vt)
            {
                case RegistryValueKind.Binary:
                    int i = 0, c = 0;
                    byte b1, b2;
                    // Two characters per byte, so "1F0A" fills a 2-byte array.
                    byte[] data = new byte[value.Length / 2];
                    while (i < value.Length)
                    {
                        b1 = 0;
                        // ASCII digits map to 0 to 9, lower-case a to f map to 10 to 15, and any
                        // other character is taken as an upper-case letter, so 'F' (70) minus 55
                        // gives 15.
                        if (48 <= (byte)value[i] && (byte)value[i] <= 57)
                        {
                            b1 = (byte)value[i];
                            b1 = (byte)(b1 - 48);
                        }
                        else if (97 <= (byte)value[i] && (byte)value[i] <= 102)
                        {
                            b1 = (byte)value[i];
                            b1 = (byte)(b1 - 87);
                        }
                        else
                        {
                            b1 = (byte)value[i];
                            b1 = (byte)(b1 - 55);
                        }
                        // The first digit becomes the high nibble; for "1F", 1 shifted left 4
                        // gives 16, and adding 15 from 'F' stores 31.
                        b1 = (byte)(b1 << 4);
                        i++;
                        b2 = 0;
                        if (48 <= (byte)value[i] && (byte)value[i] <= 57)
                        {
                            b2 = (byte)value[i];
                            b2 = (byte)(b2 - 48);
                        }
                        else if (97 <= (byte)value[i] && (byte)value[i] <= 102)
                        {
                            b2 = (byte)value[i];
                            b2 = (byte)(b2 - 87);
                        }
                        else
                        {
                            b2 = (byte)value[i];
                            b2 = (byte)(b2 - 55);
                        }
                        data[c] = (byte)(b1 + b2);
                        i++;
                        c++;
                    }
                    k.SetValue(name, data, vt);
                    break;
                case RegistryValueKind.DWord:
                    // NumberStyles.Any allows signs, thousands separators and surrounding spaces
                    // but not hex, so "1,000" parses to 1000.
                    uint ui = uint.Parse(value, NumberStyles.Any, CultureInfo.InvariantCulture);
                    k.SetValue(name, ui, vt);
                    break;
                case RegistryValueKind.QWord:
                    ulong uil = ulong.Parse(value, NumberStyles.Any, CultureInfo.InvariantCulture);
                    k.SetValue(name, uil, vt);
                    break;
                default:
                    k.SetValue(name, value, vt);
                    break;
            }
        }

        /// <summary>
        /// path must contain a backslash after its root name, for example "HKCU\Software\X" opens
        /// "Software\X" under CurrentUser. A root name outside the six handled here returns null.
        /// </summary>
        public RegistryKey GetRegistryKey(string path, bool writable)
        {
            // With no backslash IndexOf gives -1 and Substring throws.
            string root = path.Substring(0, path.IndexOf("\\"));
            string tpath = path.Substring(path.IndexOf("\\") + 1);
            RegistryKey rk = null;
            switch (root)
            {
                case "HKLM": rk = Registry.LocalMachine; break;
                case "HKEY_LOCAL_MACHINE": rk = Registry.LocalMachine; break;
                case "HKCU": rk = Registry.CurrentUser; break;
                case "HKEY_CURRENT_USER": rk = Registry.CurrentUser; break;
                case "HKCR": rk = Registry.ClassesRoot; break;
                case "HKEY_CLASSES_ROOT": rk = Registry.ClassesRoot; break;
                default: return null;
            }

            return rk.OpenSubKey(tpath, writable);
        }


        public void RiseWidgetDropped(string name, string x, string y)
        {
            if (_WidgetDropped != null)
            {
                WidgetEventArgs args = new WidgetEventArgs(name, x, y);
                _WidgetDropped(this, args);
            }
        }

        public void RiseWidgetMoved(string name, string x, string y)
        {
            if (_WidgetMoved != null)
            {
                WidgetEventArgs args = new WidgetEventArgs(name, x, y);
                _WidgetMoved(this, args);
            }
        }

        public void RiseWidgetClosed(string name)
        {
            if (_WidgetClosed != null)
            {
                // Uses the constructor overload with float coordinates, both zero.
                WidgetEventArgs args = new WidgetEventArgs(name, 0f, 0f);
                _WidgetClosed(this, args);
            }
        }

        public bool IsOpen(string uniqueID)
        {
            return _Control.CurrentLayout.Contains(uniqueID + "W");
        }

        /// <summary>
        /// Gives false and 0,0 when the widget has no layout entry; otherwise parses the stored X
        /// and Y with the invariant culture.
        /// </summary>
        public bool CurrentCoords(string uniqueID, out float x, out float y)
        {
            if (!_Control.CurrentLayout.Contains(uniqueID + "W"))
            {
                x = y = 0;
                return false;
            }
            WidgetLayout l = _Control.CurrentLayout.Get(uniqueID + "W");
            x = float.Parse(l.X, System.Globalization.CultureInfo.InvariantCulture);
            y = float.Parse(l.Y, System.Globalization.CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Calls deferred while the control was not active, replayed oldest first by Activated.
        /// </summary>
        private LinkedList<DeactivatedAction> PendingActions = new LinkedList<DeactivatedAction>();

        /// <summary>
        /// Clearing the list after the loop makes a second call a no-op.
        /// </summary>
        public void Initialize()
        {
            foreach (ICommandProvider p in AllProviders)
            {
                p.Initialize();
            }
            AllProviders.Clear();
        }

        public void SetWaiting(bool waiting)
        {
            if (waiting)
            {
                Cursor.Current = Cursors.WaitCursor;
            }
            else
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Each queued action is replayed through its public method, so the state check and lock
        /// run again and an action can be queued anew if the state still asks for deferral.
        /// </summary>
        public void Activated()
        {
            Log.Write("CommandContainer: Get Pending Lock");
 
            while (PendingActions.First != null)
            {
                DeactivatedAction act = PendingActions.First.Value;
                PendingActions.RemoveFirst();
                switch (act.ActionType)
                {
                    case DeactivatedActionType.HandleCommand:
                        Log.Write("CommandContainer: Execute Pending HandleCommand");
                        HandleCommand((string)act.Params[0], (string)act.Params[1]);
                        break;
                    case DeactivatedActionType.CloseWidget:
                        Log.Write("CommandContainer: Execute Pending CloseWidget");
                        CloseWidget((string)act.Params[0]);
                        break;
                    case DeactivatedActionType.DropWidget:
                        Log.Write("CommandContainer: Execute Pending DropWidget");
                        DropWidget((string)act.Params[0], (float)act.Params[1], (float)act.Params[2], (int)act.Params[3]);
                        break;
                    case DeactivatedActionType.RaiseEvent:
                        Log.Write("CommandContainer: Execute Pending RaiseEvent");
                        RaiseEvent((string)act.Params[0], (string)act.Params[1]);
                        break;
                    case DeactivatedActionType.SetVariable:
                        Log.Write("CommandContainer: Execute Pending SetVariable");
                        SetVariable((string)act.Params[0], (string)act.Params[1]);
                        break;
                }
            }
            Log.Write("CommandContainer: Pending actions finished.");
        }
    }

    /// <summary>
    /// Params layout per type: HandleCommand {cmd, arg}, RaiseEvent {name, param}, DropWidget {id,
    /// float x, float y, int frame}, SetVariable {varName, value}, CloseWidget {id}.
    /// </summary>
    public class DeactivatedAction
    {
        public object[] Params;
        public DeactivatedActionType ActionType;

        public DeactivatedAction(DeactivatedActionType t, object[] p)
        {
            Params = p;
            ActionType = t;
        }
    }
}
