/*
 * Hosts a Flash player inside a WinForms user control and connects the movie's widgets to the
 * device: it loads widget definitions and two saved layouts (landscape and portrait), answers
 * FSCommands from the movie, and pushes results back with SetVariable and CallFunction.
 * ParentChanged resolves the application path, loads both layouts, wires the FSCommand handler and
 * loads the main movie. The movie's INIT_APP command then builds the CommandsContainer, reads
 * settings.xml and widgets.xml and lays out the widgets. Every other command is queued to
 * DoMainCommand, which handles layout and bar state itself and hands the rest to DoCommand, inline
 * or on FEThreadPool. Layout edits share SysCallSyncRoot with a debounced save timer, and
 * StateLock guards a suspend/activate state machine driven by power events, the suspend timer,
 * INIT_APP and CONT_DEACT.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using BelteNo.Config;
using System.Reflection;
using System.IO;
using Microsoft.Win32;
using System.Xml;
using System.Runtime.CompilerServices;

namespace BelteNo
{
    /// <summary>
    /// The player's host control fills this control, and nothing but the movie's own FSCommands and
    /// the power handlers drives the widget state after setup.
    /// </summary>
    public class FEWidgetsControl : UserControl
    {
        /// <summary>
        /// Carries one FSCommand's name and argument string as the single object argument that
        /// WaitCallback allows, through MainCommandQueue and FEThreadPool.
        /// </summary>
        public class CommandParams
        {
            public string command;
            public string args;

            /// <summary>
            /// Copies both strings out of the event, so the queued item holds only these two
            /// values.
            /// </summary>
            public CommandParams(HostingLibrary.FSCommandEventArgs e)
            {
                command = e.command;
                args = e.args;
            }
        }
		
		#region Fields

		#region Control Components
		IContainer components;
		/// <summary>
		/// Player wrapper created in InitializeComponent; every exchange with the movie goes
		/// through its SetVariable, GetVariable, CallFunction, LoadMovie and Quality members.
		/// </summary>
		public HostingLibrary.IFlashControl FlashControl;
		/// <summary>
		/// The WinForms control returned by FlashControl.GetControl(); ParentChanged and OnResize
		/// keep it the same size as this control.
		/// </summary>
		public Control FlashHost;
		#endregion

		#region Application Path
		/// <summary>
		/// Base directory for layouts, settings.xml, widgets.xml, cmd_providers.xml and the swf
		/// files, set in ParentChanged; being static, one value is shared by every instance.
		/// </summary>
		public static string path;
		#endregion

		#region Layout and Vibrator
		/// <summary>
		/// Duration passed to Vibrator.Start when the movie sends an '@' command whose argument
		/// starts with 'a'; settings.xml can replace the 30, and 0 turns vibration off.
		/// </summary>
		int HapticTimeout = 30;

		/// <summary>
		/// Is the screen in landscape?
		/// There are 2 layouts each for portrait and landscape
		/// </summary>
		bool Landscape;
		/// <summary>
		/// While true, a LOCKW entry at 70,10 is added to any current layout that lacks it; set
		/// from settings.xml and by the WIDGETS_LOCK command.
		/// </summary>
		bool WidgetsLocked;

		//A Layout is an arrangement of the widgets(postion, state,...)
		//there are 2: Portrait & Landscape
		//widgets with the same set are saved together
		WidgetsLayout[] Layouts = new WidgetsLayout[] { new WidgetsLayout("l[0]0"), new WidgetsLayout("l[0]1") }; //0-Landscape 1-portrait
		/// <summary>
		/// Refers to Layouts[0] in landscape and Layouts[1] in portrait; null until the first
		/// INIT_APP, then chosen again on every INIT_APP, layout set switch and rotation.
		/// </summary>
		public WidgetsLayout CurrentLayout;
		
		/// <summary>
		/// Widgets can be executed on a vibrator
		/// </summary>
		Vibrator Vibrator;
		#endregion

		#region Synchronization 
        /// <summary>
        /// Created on the first INIT_APP from cmd_providers.xml, so it is null before then; it
        /// handles unknown commands, registry access and the events raised to widgets.
        /// </summary>
        CommandsContainer CommandsContainer;
		/// <summary>
		/// Held by WDROP, WMOVED, WREMOVE, BGCHANGED, the set comparison in SWITCH_LAYOUTS_SET and
		/// PreserveLayouts, so the timer's save and these edits of the same layout objects do not
		/// overlap.
		/// </summary>
		public object SysCallSyncRoot = new object(); //synchronize every operation that our alter the xml rep of the widgets
		/// <summary>
		/// Sent to the movie at each INIT_APP as "V" for true and "H" for false; BAR_STATUS updates
		/// it together with the stored config value.
		/// </summary>
		bool BarHideStatus = true;
		/// <summary>
		/// Created disarmed; each layout edit re-arms it as a 20-second one-shot, so a burst of
		/// moves ends in a single save 20 s after the last one; a rotation fires it at once and a
		/// set switch disarms it.
		/// </summary>
		System.Threading.Timer saveTimer;  //save the widget characteristics to a xml
		#endregion
		
		#region Suspend
		/// <summary>
		/// Milliseconds between Suspend and DoSuspend; settings.xml's SuspendTime overrides the
		/// 10000 default.
		/// </summary>
		int SuspendTime = 10000;
		/// <summary>
		/// Source of PowerOn and PowerOff; its handlers are attached only on the first INIT_APP,
		/// and Dispose releases it.
		/// </summary>
		PowerNotifications pn;
		#endregion

		#region bar
		/// <summary>
		/// Added to the movie's DownMargin on each INIT_APP when non-zero; a margin read as 12 with
		/// an increase of 4 is written back as 16.
		/// </summary>
		int _BarButtonMarginIncrease = 0;
		bool _BarButtonForce = false;
		#endregion

		/// <summary>
		/// pn_PowerOn sets it when a reload is expected, so INIT_APP raises PowerOn once the
		/// widgets are back and then clears it.
		/// </summary>
		bool RisePowerOn; //used when we're waking up from sleep (power on)
        /// <summary>
        /// Read from config in the constructor; it chooses the player kind and the movie file, and
        /// turns Suspend and Activate into immediate returns.
        /// </summary>
        bool UseFlash7; //are we using the full version
        /// <summary>
        /// Read from settings.xml; when true, custom commands run on FEThreadPool instead of inline
        /// inside DoMainCommand.
        /// </summary>
        bool UseCommandsThreads;  //Custom commands can be made to execute on threads?

        /// <summary>
        /// Both callbacks are created on first use and reused for every later command.
        /// </summary>
        WaitCallback doCallback = null; //Handle asynchronicity in commands executions

        WaitCallback doMainCallback = null; //Handles syncronized execution of main commands

        #region Events
        /// <summary>
        /// Raised at the end of the first INIT_APP, if anything has subscribed.
        /// </summary>
        public event EventHandler Initialized;
        /// <summary>
        /// Raised on INIT_APP when Initialized is not raised and ReloadOnDeactivate is set, that
        /// is, after a reload of the movie.
        /// </summary>
        public event EventHandler Activated;
        #endregion

        #region State handling
		/// <summary>
		/// When true, DoSuspend asks the movie to close, DeactivateCont loads idle.swf and Activate
		/// reloads the main movie, so INIT_APP runs again; when false, the movie stays loaded and
		/// only its quality drops.
		/// </summary>
		public bool ReloadOnDeactivate;  //Do we destroy the wave on program suspend?
		/// <summary>
		/// Undefined until the first INIT_APP finishes and Activated while running; the other
		/// values mark steps of a suspend or an activation, and transitions happen under StateLock.
		/// </summary>
		public ControlState State = ControlState.Undefined;
		#endregion

        #endregion

        #region Properties
        /// <summary>
        /// int.Parse throws when the current set is not a whole number, and CurrentLayout is null
        /// before the first INIT_APP.
        /// </summary>
        public int CurrentLayoutSet
        {
            get
            {
                return int.Parse(CurrentLayout.set);
            }
        }

        /// <summary>
        /// Null before the first INIT_APP and after Dispose, so callers check it before raising
        /// events.
        /// </summary>
        public CommandsContainer FSCommandsContainer
        {
            get
            {
                return CommandsContainer;
            }
        }
        #endregion

        /// <summary>
        /// The command queue and the thread pool are disposed first, before the container, layouts
        /// and player that their commands use.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            MainCommandQueue.Dispose();
            FEThreadPool.Dispose();
            if (this.pn != null)
            {
                this.pn.Dispose();
                this.pn = null;
            }
            if (saveTimer != null)
            {
                saveTimer.Dispose();
                saveTimer = null;
            }
            if (Vibrator != null)
            {
                Vibrator.Dispose();
                Vibrator = null;
            }
            if (CommandsContainer != null)
            {
                CommandsContainer.Dispose();
                CommandsContainer = null;
                // Writes both layouts to disk; it has to run before Layouts is cleared below, and
                // it runs only when a container exists, that is, after INIT_APP.
                SaveOnClose();
                CurrentLayout = null;
                Layouts[0] = null;
                Layouts[1] = null;
                Layouts = null;
            }
            
            if (disposing && components != null)
            {
                components.Dispose();
            }

            // The player goes last, after everything that could still call into it.
            if (FlashControl != null)
            {
                FlashControl.Dispose();
                FlashControl = null;
            }
			
            base.Dispose(disposing);
        }

        public FEWidgetsControl()
        {
            string v = MainConfigProvider.GetConfig("UseFlash7");
            // Only the exact lowercase string "true" turns it on; it is read before
            // InitializeComponent because CreatePlayer needs it.
            UseFlash7 = v != "" && v == "true";

            // With Timeout.Infinite as both due time and period, the timer stays idle until a
            // Change call arms it.
            saveTimer = new System.Threading.Timer(PreserveLayouts, null, Timeout.Infinite, Timeout.Infinite);

            InitializeComponent();

            // Its events are not handled yet; INIT_APP attaches the handlers once the container
            // exists.
            pn = new PowerNotifications();
        }

        /// <summary>
        /// The UseFormThread config value, compared without regard to case, selects the last
        /// argument of CreatePlayer; the rest sizes and names the host and subscribes
        /// ParentChanged, where the real setup happens.
        /// </summary>
        private void InitializeComponent()
        {
            if (MainConfigProvider.GetConfig("UseFormThread").ToLower() == "true")
                FlashControl = HostingLibrary.FlashInstanceCreator.CreatePlayer(UseFlash7, this, true);
            else
                FlashControl = HostingLibrary.FlashInstanceCreator.CreatePlayer(UseFlash7, this, false);

            FlashHost = FlashControl.GetControl();

            SuspendLayout();

            FlashHost.Location = new Point(0, 0);
            FlashHost.Name = "FlashHost";
            FlashHost.Size = new Size(204, 98);
            FlashHost.TabIndex = 1;
            FlashHost.Text = "axShockwaveFlash1";

            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Controls.Add(FlashHost);
            Name = "FEWidgetsControl";
            Size = new Size(205, 243);
            ParentChanged += new EventHandler(FEWidgetsControl_ParentChanged);

            ResumeLayout(false);
        }

        #region Suspend/Power on handling
        /// <summary>
        /// Acts only while WindowWatcher.InProcess; with SuspendOnPowerOff it tries to resume, and
        /// when that starts a reload the PowerOn event waits for INIT_APP through RisePowerOn,
        /// otherwise it is raised here.
        /// </summary>
        void pn_PowerOn(object sender, EventArgs e)
        {
            Log.Write("Power ON");
            if (WindowWatcher.InProcess)
            {
                if (MainConfigProvider.GetConfig("SuspendOnPowerOff") == "true")
                {
                    // Set before Activate, so the flag is already true when the reload's INIT_APP
                    // arrives.
                    RisePowerOn = true;
                    // A false result also comes from power events without any suspend before them.
                    // The PowerOn event is raised immediately in that case, and whenever no reload
                    // (and so no INIT_APP) follows.
                    if (!Activate() || !ReloadOnDeactivate)
                    {
                        //it seems that pn also fires event when power is plugged
                        RisePowerOn = false;
                        Log.Write("PowerOn Event");
                        // Undefined means the first INIT_APP has not finished, and widgets get no
                        // events until it has.
                        if (CommandsContainer != null && State != ControlState.Undefined)
                            CommandsContainer.RaiseEvent("PowerOn", "");
                    }
                }
                else
                {
                    RisePowerOn = false;
                    Log.Write("PowerOn Event");
                    if (CommandsContainer != null && State != ControlState.Undefined)
                        CommandsContainer.RaiseEvent("PowerOn", "");
                }
            }
        }

        /// <summary>
        /// Starts the timed suspend only when SuspendOnPowerOff is "true"; under UseFlash7 Suspend
        /// returns at once.
        /// </summary>
        void pn_PowerOff(object sender, EventArgs e)
        {
            Log.Write("Power OFF");
            if (WindowWatcher.InProcess)
            {
                Log.Write("PowerOff: Deactivate");
                if (MainConfigProvider.GetConfig("SuspendOnPowerOff") == "true")
                    Suspend();
            }
        }
        #endregion

		#region Button margin
		/// <summary>
		/// The value lives in the movie, not here: the getter parses its DownMargin variable,
		/// throwing if it is not an integer, and the setter writes it and calls ScaleButton so the
		/// button is redrawn.
		/// </summary>
		public int ButtonMargin
		{
			get
			{
				return int.Parse(FlashControl.GetVariable("_root.FEWidgetsAPI.DownMargin"));
			}
			set
			{
				FlashControl.SetVariable("_root.FEWidgetsAPI.DownMargin", value.ToString());
				FlashControl.CallFunction("ScaleButton", "");
			}
		}
		#endregion

        /// <summary>
        /// Runs on every change to a non-null parent: it records the control area, resolves the
        /// path, loads both layouts, wires FSCommand and loads the movie; the rest waits for
        /// INIT_APP from the movie.
        /// </summary>
        private void FEWidgetsControl_ParentChanged(object sender, EventArgs e)
        {
			if (this.Parent == null)
			    return;
        	
			// WindowWatcher.ControlArea mirrors this control's bounds; OnResize updates it the
			// same way.
			WindowWatcher.ControlArea.X = Left;
			WindowWatcher.ControlArea.Y = Top; 
			WindowWatcher.ControlArea.Width = Width;
			WindowWatcher.ControlArea.Height = Height; 
        	
            // Hosted by an IFormMarker parent, the path is the directory of the executing
            // assembly's first module; otherwise the AppPath registry value is used, falling back
            // to that directory with a warning.
            if (this.Parent is IFormMarker)
                path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
            else
            {
                // Registry.GetValue returns the given "" when the value is missing and null when
                // the key is missing; Convert.ToString turns null into "", so both cases reach the
                // fallback.
                path = Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\FEWidgets", "AppPath", ""));
                if (path == "")
                {
                    path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
                    FMessageBox.Show("Could not find registry setting HKEY_LOCAL_MACHINE\\Software\\FEWidgets the application will not run ok as a Today Plugin");
                }
            }

            // Set before any config is read relative to the application directory.
            ConfigProvider.AppPath = path;

            // Created here and released in Dispose; FlashHost_FSCommand checks it for null before
            // vibrating.
            this.Vibrator = new Vibrator();

            //last set used;
            string current = MainConfigProvider.GetConfig("CurrentLayout");
            // The existence check uses the names the layouts hold at this point, l[0]0 and l[0]1
            // on a first run, and the stored value must be non-empty.
            if (current != "" && System.IO.File.Exists(path + "\\layouts\\" + Layouts[0].Name + ".xml")
                && System.IO.File.Exists(path + "\\layouts\\" + Layouts[1].Name + ".xml"))
            {
                Layouts[0].Name = current + "0";
                Layouts[1].Name = current + "1";
                // A stored "l[3]" has length 4, so Substring(2, 1) yields the set "3", and the
                // layouts become "l[3]0" and "l[3]1".
                Layouts[0].set = Layouts[1].set = current.Substring(2, current.Length - 3);
            }
            // Both layouts are loaded whether or not the saved set was applied above.
            Layouts[0].Load(path);
            Layouts[1].Load(path);

            FlashHost.Width = this.Width;
            FlashHost.Height = this.Height;
            // The handler is attached before LoadMovie, so the INIT_APP sent by the freshly loaded
            // movie has a receiver.
            FlashControl.FSCommand += new HostingLibrary.FSCommandEventHandler(FlashHost_FSCommand);
            // With UseFlash7 the full movie is loaded from the application path; otherwise
            // fwmainlite.swf is loaded from \Trusted, the same URL that Activate reloads.
            if (UseFlash7)
                FlashControl.LoadMovie("file://" + path + "\\fwmainfp7.swf");
            else
                FlashControl.LoadMovie("file://\\Trusted\\fwmainlite.swf");
        }

        /// <summary>
        /// '@' commands and INIT_APP are handled here on the event's own thread; every other
        /// command is queued to MainCommandQueue and handled later by DoMainCommand.
        /// </summary>
        private void FlashHost_FSCommand(object sender, HostingLibrary.FSCommandEventArgs e)
        {
            if (e.command[0] == '@') //look for main haptics
            {
                // The first letter of the argument selects the haptic: 'a' gives 0 and vibrates
                // for HapticTimeout, and any other letter is ignored.
                switch (e.args[0] - 'a')
                {
                    case 0:
                        if (HapticTimeout != 0 && this.Vibrator != null)
                            this.Vibrator.Start(HapticTimeout);
                        break;
                    default:
                        break;
                }
            }
            else switch (e.command)
                {
                    // Sent by the movie once it has loaded, both at start-up and after each reload
                    // from Activate; the first run builds the container and reads settings, and
                    // every run loads widgets, applies the layout and margin, then advances the
                    // state machine.
                    case "INIT_APP":
                        Log.Write("INIT_APP");
                        // The trailing backslash lets the movie append file names directly, so a
                        // path of \X becomes \X\.
                        FlashControl.SetVariable("_level0.BasePath", path + "\\");
                        Log.Write("INIT_APP: Var Set");
                        if (State == ControlState.Undefined)
                        {
                            Log.Write("Initializing");
                            //Commands Container
                            this.CommandsContainer = new CommandsContainer(FlashControl, path, this);
                            this.CommandsContainer.Load(path + "\\cmd_providers.xml", path);

                            // Only on the first run; on later reloads the movie variables that
                            // LoadSettings writes are not sent again, while the fields kept in
                            // this class keep their values.
                            LoadSettings();
                        }

                        LoadWidgets();
                        Log.Write("INIT_APP: Widgets Loaded");

                        // Recomputed from the current size, and a square control counts as
                        // portrait.
                        Landscape = (this.Width > this.Height);

                        CurrentLayout = Layouts[Landscape ? 0 : 1];

                        // Adds the LOCKW entry at 70,10 to a layout that lacks it while widgets
                        // are locked.
                        if (WidgetsLocked && !CurrentLayout.Contains("LOCKW"))
                            CurrentLayout.Changed("LOCKW", "70", "10");
                        
                        Log.Write("INIT_APP: Setting Vars");
                        FlashControl.SetVariable("_level0.BarHideStatus", BarHideStatus ? "V" : "H");

                        // GenerateApply's string is what the movie's LayoutWidgets function
                        // receives.
                        FlashControl.CallFunction("LayoutWidgets", CurrentLayout.GenerateApply());
                        Log.Write("INIT_APP: Set");

                        // Handlers are attached only on the first run, after the container exists,
                        // so repeated INIT_APPs do not attach them twice.
                        if (State == ControlState.Undefined)
                        {
                            this.CommandsContainer.Initialize();

                            pn.PowerOn += new EventHandler(pn_PowerOn);
                            pn.PowerOff += new EventHandler(pn_PowerOff);
                        }

                        Log.Write("INIT_APP: Setting Margin");
                        int margin = ButtonMargin;
                        if (_BarButtonMarginIncrease != 0)
                            ButtonMargin = margin + _BarButtonMarginIncrease;
                        Log.Write("INIT_APP: Set");

                        // The first run raises Initialized; a later run raises Activated, but only
                        // with ReloadOnDeactivate, when widget state had to be rebuilt.
                        if (State == ControlState.Undefined && Initialized != null)
                        {
                            Log.Write("Initialize Event");
                            Initialized(this, EventArgs.Empty);
                        }
                        else
                            //we've got to load the widgets again (widget state is undefined)
                            if (ReloadOnDeactivate)
                            {
                                Log.Write("Activated Event");
                                if (Activated != null)
                                    Activated(this, EventArgs.Empty);
                            }
                        
                        // After the first run, a Suspend that came during Activating
                        // (SuspendPending) becomes SuspendPending2, and anything else becomes
                        // Activating2; the container is then told it is active.
                        if(State != ControlState.Undefined)
                        {
                            lock (StateLock)
                            {
                                if (State == ControlState.SuspendPending)
                                {
                                    //donot execute Activation events if we're about to suspend
                                    State = ControlState.SuspendPending2;
                                }
                                else
                                {
                                    State = ControlState.Activating2;
                                }
                            }
                            Log.Write("INIT_APP: Invoke Activated");

                            FSCommandsContainer.RaiseEvent("Invoke CommandsContainer Activated", "");
                            this.CommandsContainer.Activated();
                        }

                        // The PowerOn deferred by pn_PowerOn fires here, once the reloaded widgets
                        // can receive it, and the flag is cleared.
                        if (RisePowerOn && State != ControlState.Undefined)
                        {
                            Log.Write("PowerOn Event");
                            this.CommandsContainer.RaiseEvent("PowerOn", "");
                            RisePowerOn = false;
                        }

                        // State becomes Activated first, and a Suspend that came during
                        // Activating2 is replayed only afterwards, because Suspend arms its timer
                        // only from Activated; on the first run doSuspend stays false.
                        bool doSuspend = false;
                        lock (StateLock)
                        {
                            doSuspend = State == ControlState.SuspendPending2;
                            State = ControlState.Activated;
                        }

                        Log.Write("End Initialize");
                        if (doSuspend)
                        {
                            Log.Write("Suspend was pending");
                            Suspend();
                        }

                        break;
                    default:
                        // Queued rather than run here, so the movie's FSCommand call returns while
                        // the command runs later in DoMainCommand.
                        if (doMainCallback == null)
                            doMainCallback = new WaitCallback(DoMainCommand);
                        MainCommandQueue.QueueCommand(doMainCallback, new CommandParams(e));
                        break;
                }
        }

        /// <summary>
        /// Runs one queued command: container deactivation, bar and lock flags, widget drop, move
        /// and remove, background and layout set changes are handled here, and everything else goes
        /// to DoCommand; exceptions are shown in a message box instead of being thrown back.
        /// </summary>
        public void DoMainCommand(object o)
        {
            CommandParams cmd = (CommandParams) o;

            string[] parms = null;

            try
            {
                string command = cmd.command;
                switch (command)
                {
                    #region Container initiated deactivation
                    case "CONT_DEACT":
                        Log.Write("CONT_DEACT");
                        // Second half of a reload suspend, continued in DeactivateCont.
                        DeactivateCont();
                        break;
                    #endregion

                    #region Widget Drawer/Bar status (hide/show)
                    case "BAR_STATUS":
                        Log.Write("BAR_STATUS");
                        // Only "V" counts as visible; the config stores "true" or "false" to
                        // match, for reading back at the next start.
                        BarHideStatus = cmd.args == "V"; //hide/show

                        MainConfigProvider.SetConfig("BarHideStatus", cmd.args == "V" ? "true" : "false");
                        break;
                    #endregion

                    #region Widgets lock/unlock
                    case "WIDGETS_LOCK":
                        Log.Write("WIDGETS_LOCK");
                        // Only "T" locks, and the choice is stored in config as "true" or "false".
                        WidgetsLocked = cmd.args == "T"; //lock/unlock

                        MainConfigProvider.SetConfig("WidgetsLocked", cmd.args == "T" ? "true" : "false");
                        break;
                    #endregion

                    #region Widget Drop
                    // Arguments are "key,x,y"; the layout is updated under the full key, while the
                    // container gets the key minus its last character, so "LOCKW,70,10" records
                    // LOCKW at 70,10 and reports widget LOCK dropped there.
                    case "WDROP":
                        Log.Write("WDROP");
                        lock (SysCallSyncRoot)
                        {
                            parms = cmd.args.Split(',');

                            CurrentLayout.Changed(parms[0], parms[1], parms[2]);

                            CommandsContainer.RiseWidgetDropped(parms[0].Substring(0, parms[0].Length - 1), parms[1], parms[2]);

                            // Re-arming the one-shot pushes the save 20 s past the latest edit.
                            saveTimer.Change(20000, Timeout.Infinite);
                        }
                        break;
                    #endregion

                    #region Widget Moved
                    // Same argument form and key trimming as WDROP, reported as a move.
                    case "WMOVED":
                        Log.Write("WMOVED");
                        lock (SysCallSyncRoot)
                        {
                            parms = cmd.args.Split(',');

                            CurrentLayout.Changed(parms[0], parms[1], parms[2]);

                            CommandsContainer.RiseWidgetMoved(parms[0].Substring(0, parms[0].Length - 1), parms[1], parms[2]);

                            saveTimer.Change(20000, Timeout.Infinite);
                        }
                        break;
                    #endregion

                    #region Widget Removed
                    // The argument is the bare key; "LOCKW" removes that layout entry and reports
                    // widget LOCK closed.
                    case "WREMOVE":
                        Log.Write("WREMOVE");
                        lock (SysCallSyncRoot)
                        {
                            CurrentLayout.Remove(cmd.args);

                            CommandsContainer.RiseWidgetClosed(cmd.args.Substring(0, cmd.args.Length - 1));

                            saveTimer.Change(20000, Timeout.Infinite);
                        }
                        break;
                    #endregion

                    #region Change Background
                    // Only the current layout changes, and the save timer is not armed, so the
                    // file is written at the next timed save, rotation, set switch or close.
                    case "BGCHANGED":
                        Log.Write("BGCHANGED");
                        lock (SysCallSyncRoot)
                        {
                            CurrentLayout.BackgroundFile = cmd.args;
                        }
                        break;
                    #endregion

                    #region Change Layouts
                    // Arguments are "set" or "set,extra", and a single argument marks a logoff
                    // switch; an unchanged set does nothing, otherwise the old layouts are saved,
                    // the new set is loaded by name, the choice is stored, and the lock and
                    // KLAYOUTW entries are carried over before re-layout.
                    case "SWITCH_LAYOUTS_SET":
                        Log.Write("SWITCH_LAYOUTS_SET");
                        parms = cmd.args.Split(',');

                        string set = parms[0];
                        bool logoff = (parms.Length == 1);

                        lock (SysCallSyncRoot)
                        {
                            // break leaves the switch and releases the lock, so nothing is saved
                            // or loaded for the same set.
                            if (set == CurrentLayout.set)
                                break;
                            // Disarming the pending save keeps the timer from writing while the
                            // layouts are renamed and reloaded below.
                            saveTimer.Change(Timeout.Infinite, Timeout.Infinite);
                        }

						FEThreadPool.WaitForAll(0);

						// The old set is saved under its current names before they change; these
						// saves run outside SysCallSyncRoot.
						Layouts[0].Preserve(path);
						Layouts[1].Preserve(path);

						// The KLAYOUTW position in the old layout is kept, so on logoff the widget
						// stays where it was: at 5,200 it is placed at 5,200 in the new set, or at
						// 0,0 if the old layout had none.
						WidgetLayout lw = null;

						if (CurrentLayout.Contains("KLAYOUTW"))
							lw = CurrentLayout.Get("KLAYOUTW");

						// A set "2" gives the names "l[2]0" and "l[2]1", and the config gets
						// "l[2]", which ParentChanged splits back to "2" at the next start.
						Layouts[0].Name = "l[" + set + "]" + "0";
						Layouts[1].Name = "l[" + set + "]" + "1";

						Layouts[0].Load(path);
						Layouts[0].set = set;
						Layouts[1].Load(path);
						Layouts[1].set = set;

						CurrentLayout = Layouts[Landscape ? 0 : 1];

						MainConfigProvider.SetConfig("CurrentLayout", "l[" + set + "]");

						if (WidgetsLocked && !CurrentLayout.Contains("LOCKW"))
							CurrentLayout.Changed("LOCKW", "70", "10");

						if (logoff && !CurrentLayout.Contains("KLAYOUTW"))
						{
							if (lw == null)
								CurrentLayout.Changed("KLAYOUTW", "0", "0");
							else
								CurrentLayout.Changed("KLAYOUTW", lw.X, lw.Y);
						}
                        
						FlashControl.CallFunction("LayoutWidgets", CurrentLayout.GenerateApply());
						// Widgets learn the new set string through this event.
						CommandsContainer.RaiseEvent("LayoutChanged", CurrentLayout.set);
                        break;
                    #endregion

                    #region Custom command execution
                    // Custom commands run inline or on FEThreadPool depending on
                    // UseCommandsThreads; a pooled DoCommand reports its own errors through its
                    // catch.
                    default:
                        Log.Write("STARTING THREAD FOR CUSTOM FSCOMMAND " + cmd.command + " " + cmd.args);

                        if (UseCommandsThreads)
                        {
                            if (doCallback == null)
                                doCallback = new WaitCallback(DoCommand);
                            FEThreadPool.QueueUserWorkItem(doCallback, o);
                        }
                        else
                            DoCommand(o);
                        break;
                    #endregion
                }
            }
            catch (Exception e)
            {
                FMessageBox.Show("MAIN_CMD: " + e.Message);
            }
        }

        /// <summary>
        /// Runs built-in commands that read or write files, the registry, config and dialogs,
        /// returning each result by setting the movie variable named in the arguments; unknown
        /// commands go to CommandsContainer.HandleCommand, and arguments are comma-separated, so
        /// values can hold commas only where noted.
        /// </summary>
        public void DoCommand(object o)
        {
            CommandParams cmd = (CommandParams)o;

            try
            {
                Log.Write("FS Command Begin " + cmd.command + " " + cmd.args);
                #region Command execution
                string[] parms = null;
                #region common vars
                string atemp = null;
                string[] files = null;
                Microsoft.Win32.RegistryKey key = null;
                #endregion

                switch (cmd.command)
                {
                    // A comma splits program from arguments at its first occurrence, so
                    // "a.exe,-x,y" runs a.exe with "-x,y", and no comma runs the whole string with
                    // no arguments.
                    case "LAUNCH":
                        int idx = cmd.args.IndexOf(',');
                        //old support: launch is reading the whole path as the first argument
                        //there's no way to tell the split position so we need to check it this way
                        if (idx != -1)
                        {
                            parms = new string[2];
                            parms[0] = cmd.args.Substring(0, idx);
                            parms[1] = cmd.args.Substring(idx + 1);
                            ProcessStarter.Execute(parms[0], parms[1]);
                        }
                        else
                            ProcessStarter.Execute(cmd.args, "");
                        break;
                    // Arguments are "dir,var[,patterns]"; the patterns are split on '|' and
                    // matched one after another, so a file matching two patterns is listed twice,
                    // and all paths are joined with commas into var.
                    case "FILELIST":
                        #region test
                        parms = cmd.args.Split(',');

                        if (parms.Length == 3)
                        {
                            string[] wds = parms[2].Split('|');
                            atemp = "";
                            foreach (string wd in wds)
                            {
                                files = System.IO.Directory.GetFiles(parms[0], wd);
                                if (files != null)
                                    foreach (string file in files)
                                        atemp += (atemp == "" ? "" : ",") + file;
                            }
                        }
                        else
                        {
                            files = System.IO.Directory.GetFiles(parms[0]);
                            atemp = "";
                            if (files != null)
                                foreach (string file in files)
                                    atemp += (atemp == "" ? "" : ",") + file;
                        }
                        FlashControl.SetVariable(parms[1], atemp);
                        #endregion
                        break;
                    // Arguments are "dir,var[,pattern]"; unlike FILELIST, the pattern is passed
                    // whole, with no '|' splitting.
                    case "DIRLIST":
                        #region test
                        parms = cmd.args.Split(',');

                        if (parms.Length == 3)
                            files = System.IO.Directory.GetDirectories(parms[0], parms[2]);
                        else
                            files = System.IO.Directory.GetDirectories(parms[0]);

                        atemp = "";
                        if (files != null)
                            foreach (string file in files)
                                atemp += (atemp == "" ? "" : ",") + file;

                        FlashControl.SetVariable(parms[1], atemp);
                        #endregion
                        break;
                    // Arguments are "key,name,var"; a missing value yields the "" default, and a
                    // missing key also writes "".
                    case "READ_REG":
                        #region test
                        parms = cmd.args.Split(',');

                        key = CommandsContainer.GetRegistryKey(parms[0], false);
                        if (key != null)
                        {
                            object value = key.GetValue(parms[1], "");
                            FlashControl.SetVariable(parms[2], value.ToString());
                        }
                        else
                            FlashControl.SetVariable(parms[2], "");
                        break;
                    #endregion
                    // Arguments are "key,name,var"; the value is read from the movie variable
                    // named third, so it may hold commas, and nothing is written when that
                    // variable or the key is null.
                    case "WRITE_REG_VAR":
                        #region test
                        parms = cmd.args.Split(',');

                        atemp = FlashControl.GetVariable(parms[2]);

                        key = CommandsContainer.GetRegistryKey(parms[0], true);
                        if (atemp != null && key != null)
                            CommandsContainer.SetRegistryValue(key, parms[1], atemp);
                        break;
                    #endregion
                    // Arguments are "key,name,value", with the literal value as the third field,
                    // so it cannot hold a comma.
                    case "WRITE_REG":
                        #region test
                        parms = cmd.args.Split(',');
                        atemp = parms[2];

                        key = CommandsContainer.GetRegistryKey(parms[0], true);
                        if (atemp != null && key != null)
                            CommandsContainer.SetRegistryValue(key, parms[1], atemp);
                        break;
                    #endregion
                    case "SAVE_CONFIG":
                        #region test
                        // The format is "a,b[,rest]". The rest may contain commas. "w,k,x,y" gives
                        // a="w", b="k", value="x,y". Without the second comma b runs to the end.
                        parms = new string[3];
                        // An argument string without a comma makes IndexOf return -1 and Substring
                        // throw, which the outer catch reports.
                        parms[0] = cmd.args.Substring(0, cmd.args.IndexOf(","));
                        int second = cmd.args.IndexOf(",", parms[0].Length + 1);
                        // For "w,k,x,y", parms[0] is "w", second is the comma at index 3, and
                        // parms[1] is Substring(2, 1), "k".
                        parms[1] = cmd.args.Substring(parms[0].Length + 1, (second == -1 ? cmd.args.Length : second) - (parms[0].Length + 1));
                        // The lengths add up to args length minus one only when nothing follows b.
                        if (parms[1].Length + parms[0].Length == cmd.args.Length - 1) //lack a third parameter: save all
                            parms[2] = "";
                        else
                            parms[2] = cmd.args.Substring(parms[1].Length + parms[0].Length + 2);

                        // For "w,k,x,y" the lengths add to 2, not 6, so the value is
                        // Substring(1+1+2) = "x,y", while "w,k" adds to 2 = 3-1 and stores "".
                        ConfigProvider.SaveConfig(parms[0], parms[1], parms[2]);
                        break;
                    #endregion
                    // Arguments are "section,key".
                    case "REMOVE_CONFIG":
                        #region test
                        parms = cmd.args.Split(',');

                        ConfigProvider.RemoveConfig(parms[0], parms[1]);
                        break;
                    #endregion
                    // Arguments are "section,key,var"; a null result is written as "".
                    case "LOAD_CONFIG":
                        #region test
                        atemp = null;
                        parms = cmd.args.Split(',');
                        atemp = ConfigProvider.GetConfig(parms[0], parms[1]);
                        if (atemp != null)
                            FlashControl.SetVariable(parms[2], atemp);
                        else
                            FlashControl.SetVariable(parms[2], "");
                        break;
                    #endregion
                    // Arguments are "section,k1|k2|...,var"; values are joined with '|' in key
                    // order with missing ones empty, so k1="5" and a missing k2 give "5|" (null +
                    // "5" is "5" on the first pass).
                    case "LOAD_CONFIGM":
                        #region test
                        string mtemp = null;
                        parms = cmd.args.Split(',');
                        string[] mparms = parms[1].Split('|');
                        foreach (string mparm in mparms)
                        {
                            atemp = ConfigProvider.GetConfig(parms[0], mparm);
                            if (atemp == null)
                                atemp = "";
                            if (mtemp != null)
                                mtemp += "|" + atemp;
                            else
                                mtemp += atemp;
                        }
                        if (mtemp != null)
                            FlashControl.SetVariable(parms[2], mtemp);
                        else
                            FlashControl.SetVariable(parms[2], "");
                        break;
                    #endregion
                    // Arguments are "startdir,pattern,var"; an empty start directory means the
                    // application path, an empty pattern leaves the dialog's default, and
                    // ShowDialog blocks this thread until closed.
                    case "BROWSE_FILES":
                        #region test
                        parms = cmd.args.Split(',');
                        FileSelector dlg = new FileSelector();
                        if (parms[0] != "")
                            dlg.StartPath = parms[0];
                        else
                            dlg.StartPath = path;
                        if (parms[1] != "")
                            dlg.Pattern = parms[1];

                        dlg.ShowDialog();
                        if (dlg.SelectedFile != null)
                            FlashControl.SetVariable(parms[2], dlg.SelectedFile);
                        else
                            FlashControl.SetVariable(parms[2], "");

                        dlg.Dispose();
                        dlg = null;
                        break;
                    #endregion
                    // Arguments are "prompt,var"; on any error var is set to "" and the message
                    // shown, and the dialog is disposed in every case.
                    case "TEXT_INPUT":
                        #region form
                        parms = cmd.args.Split(',');
                        TextInput txin = null;
                        try
                        {
                            txin = new TextInput();
                            string inputValue = txin.ShowInput(parms[0]);
                            FlashControl.SetVariable(parms[1], inputValue);
                        }
                        catch (Exception e)
                        {
                            FlashControl.SetVariable(parms[1], "");

                            FMessageBox.Show(e.Message);
                        }
                        finally
                        {
                            if (txin != null)
                                txin.Dispose();
                        }
                        break;
                    #endregion
                    // Arguments are "title,items,var,flag[,fromConfig]"; when the fifth is "true",
                    // items is read as "section|key" and the list comes from that config value,
                    // and the fourth field is passed to ShowInput as a bool.
                    case "LIST_INPUT":
                        #region form
                        parms = cmd.args.Split(',');
                        ListInput lsin = null;
                        try
                        {
                            lsin = new ListInput();
                            atemp = null;
                            if (parms.Length >= 5 && parms[4].ToLower() == "true")
                            {
                                //we need to load a config first
                                string[] pms = parms[1].Split('|');
                                atemp = ConfigProvider.GetConfig(pms[0], pms[1]);
                            }
                            else
                                atemp = parms[1];
                            string inputValue = lsin.ShowInput(parms[0], atemp, parms[3].ToLower() == "true");
                            FlashControl.SetVariable(parms[2], inputValue);
                        }
                        catch (Exception e)
                        {
                            FlashControl.SetVariable(parms[2], "");

                            FMessageBox.Show(e.Message);
                        }
                        finally
                        {
                            if (lsin != null)
                                lsin.Dispose();
                        }
                        break;
                    #endregion
                    // Commands not listed here belong to the providers loaded from
                    // cmd_providers.xml.
                    default:
                        this.CommandsContainer.HandleCommand(cmd.command, cmd.args);
                        break;
                }
                #endregion
            }
            catch (Exception e)
            {
                // The command name and arguments are shown with the error, so the failing call can
                // be found.
                FMessageBox.Show("FSCOMMAND: " + cmd.command + "(" + cmd.args + ")" + e.Message);
            }
            Log.Write("FS Command End");
        }

        #region Layout preservation
        /// <summary>
        /// Callback of saveTimer, run on a thread pool thread; it saves both layouts under
        /// SysCallSyncRoot so it never interleaves with a locked layout edit.
        /// </summary>
        public void PreserveLayouts(object o)
        {
            lock (SysCallSyncRoot)
            {
                Layouts[0].Preserve(path);
                Layouts[1].Preserve(path);

                return;
            }
        }

        /// <summary>
        /// Saves without taking SysCallSyncRoot; it is called from Dispose after the container is
        /// gone.
        /// </summary>
        public void SaveOnClose()
        {
            Layouts[0].Preserve(path);
            Layouts[1].Preserve(path);
        }
        #endregion

        /// <summary>
        /// A rotation swaps the current layout and re-applies it. A pending save is made at once,
        /// so positions moved in the old layout reach the disk. Changes to size alone only resize
        /// the host.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
			// The watcher's copy of the bounds is updated on every resize, as in ParentChanged.
			WindowWatcher.ControlArea.X = Left;
			WindowWatcher.ControlArea.Y = Top; 
			WindowWatcher.ControlArea.Width = Width;
			WindowWatcher.ControlArea.Height = Height; 
			
            base.OnResize(e);

            bool oldLandscape = Landscape;
            Landscape = this.Width > this.Height;

            // A plain size change only resizes the host; the layout is re-applied only when
            // orientation flips while Activated, so before the first INIT_APP or during a suspend
            // only the swap happens.
            if (Landscape != oldLandscape || FlashHost.Width != this.Width || FlashHost.Height != this.Height)
            {
                //swap
                CurrentLayout = Layouts[Landscape ? 0 : 1];

                FlashHost.Width = this.Width;
                FlashHost.Height = this.Height;
                //apply
                if (State == ControlState.Activated && Landscape != oldLandscape)
                {
                    // Due time 0 runs PreserveLayouts now on the timer's thread, and because it
                    // takes SysCallSyncRoot, it may finish after the re-layout below.
                    saveTimer.Change(0, Timeout.Infinite);

                    FlashControl.CallFunction("LayoutWidgets", CurrentLayout.GenerateApply());

                    // Here the lock widget is placed through CommandsContainer.DropWidget("LOCK",
                    // 70, 10) rather than the Changed("LOCKW", ...) call used in INIT_APP.
                    if (WidgetsLocked && !CurrentLayout.Contains("LOCKW"))
                        CommandsContainer.DropWidget("LOCK", 70f, 10f);
                }
            }
        }

        /// <summary>
        /// Reads Set elements with Name and Value attributes from settings.xml; unknown names are
        /// ignored, an element missing either attribute is reported and skipped, and any exception
        /// ends the read with one message, keeping the settings already applied.
        /// </summary>
        private void LoadSettings()
        {
            XmlTextReader xtr = null;
            try
            {
                xtr = new XmlTextReader(path + "\\settings.xml");
                // With no resolver, the reader fetches no external resources named in the file.
                xtr.XmlResolver = null;

                while (xtr.Read() && xtr.EOF == false)
                {
                    if ((xtr.Name == "Set") && (xtr.NodeType == XmlNodeType.Element))
                    {
                        if (xtr.MoveToAttribute("Name") == false)
                        {
                            FMessageBox.Show("Missing Name on Settings. Line:" + xtr.LineNumber);
                            continue;
                        }
                        string name = xtr.Value;
                        if (xtr.MoveToAttribute("Value") == false)
                        {
                            FMessageBox.Show("Missing Value on Settings. Line:" + xtr.LineNumber);
                            continue;
                        }
                        switch (name)
                        {
                            case "UseCommandsThreads":
                                UseCommandsThreads = xtr.Value.ToLower() == "true";
                                break;
                            case "DebugLogEnabled":
                                Log.WriteLog = xtr.Value.ToLower() == "true";
                                break;
                            case "ReloadOnDeactivate":
                                ReloadOnDeactivate = xtr.Value.ToLower() == "true";
                                break;
                            case "SuspendTime":
                                // int.Parse throws on a non-numeric value, which ends the whole
                                // read at this element, so later settings are not applied.
                                SuspendTime = int.Parse(xtr.Value);
                                break;
                            case "Quality":
                                FlashControl.Quality = xtr.Value;
                                break;
                            case "WidgetsLocked":
                                WidgetsLocked = xtr.Value.ToLower() == "true";

                                // The lock is pushed to the movie right away and its widget
                                // brought to the front.
                                if (WidgetsLocked)
                                {
                                    FlashControl.SetVariable("_level0.FEWidgetsAPI.WidgetsLocked", "true");
                                    FlashControl.CallFunction("BringLockToFront", "");
                                }
                                break;
                            case "ForceScaling":
                                if (xtr.Value.ToLower() == "true")
                                    FlashControl.SetVariable("_level0.FEWidgetsAPI.ForceScaling", "true");
                                else
                                    FlashControl.SetVariable("_level0.FEWidgetsAPI.ForceScaling", "false");
                                break;
                            case "BgAutoScaling":
                                // Anything other than "false", in any case and including an empty
                                // value, turns auto scaling on.
                                FlashControl.SetVariable("_level0.BgAutoScaling", xtr.Value.ToLower() != "false" ? "T" : "F");
                                break;
                            case "HapticTimeout":
                                HapticTimeout = int.Parse(xtr.Value);
                                break;
                            case "BarButtonMarginIncrease":
                                _BarButtonMarginIncrease = int.Parse(xtr.Value);
                                break;
                            case "BarButtonForce":
                                _BarButtonForce = xtr.Value.ToLower() == "true";
                                break;
                            case "QualityOnDrag":
                                // An empty value turns quality change on drag off; any other value
                                // turns it on and becomes the drag quality.
                                if (xtr.Value == "")
                                    FlashControl.SetVariable("_level0.ChangeQualityOnDrag", "F");
                                else
                                {
                                    FlashControl.SetVariable("_level0.ChangeQualityOnDrag", "T");
                                    FlashControl.SetVariable("_level0.QualityOnDrag", xtr.Value);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
            catch
            {
                FMessageBox.Show("Error reading settings.xml");
            }
            finally
            {
                if (xtr != null)
                    xtr.Close();
            }
        }

        /// <summary>
        /// Turns each enabled Widget element of widgets.xml into ten ';'-terminated fields, Icon,
        /// Widget, UniqueID, Width, Height, IconTop, IconLeft, DragBoundBox, DisableAutoScaling and
        /// Template, and sends the whole flat list in one LoadWidgets call.
        /// </summary>
        private void LoadWidgets()
        {
            Log.Write("Loading Widgets");
            int count = 0;
            StringBuilder sbuilder = new StringBuilder(256);
            XmlTextReader xtr = null;
            try
            {
                xtr = new XmlTextReader(path + "\\widgets.xml");
                xtr.XmlResolver = null;

                while (xtr.Read() && xtr.EOF == false)
                {
                    if ((xtr.Name == "Widget") && (xtr.NodeType == XmlNodeType.Element))
                    {
                        // A Disabled attribute with any value other than "false" skips the
                        // element.
                        if (xtr.MoveToAttribute("Disabled") && xtr.Value.ToLower() != "false")
                            continue;

                        count++;

                        // When a required attribute is missing, the fields already appended are
                        // taken back out, so no cut-short record shifts the later ones.
                        int start = sbuilder.Length;
                        // Nothing has been appended yet for this widget, so a missing Icon skips
                        // it without trimming.
                        if (xtr.MoveToAttribute("Icon") == false)
                        {
                            FMessageBox.Show("Missing Icon specification. Line:" + xtr.LineNumber);
                            continue;
                        }
                        sbuilder.Append(xtr.Value);
                        if (xtr.MoveToAttribute("Widget") == false)
                        {
                            FMessageBox.Show("Missing Widget specification. Line:" + xtr.LineNumber);
                            // Cutting back to start removes this widget's partial fields, so the
                            // next record starts where this one would have.
                            sbuilder.Length = start;
                            continue;
                        }
                        sbuilder.Append(";");
                        sbuilder.Append(xtr.Value);
                        if (xtr.MoveToAttribute("UniqueID") == false)
                        {
                            FMessageBox.Show("Missing UniqueID. Line:" + xtr.LineNumber);
                            sbuilder.Length = start;
                            continue;
                        }
                        sbuilder.Append(";");
                        sbuilder.Append(xtr.Value);
                        if (xtr.MoveToAttribute("Width") == false)
                        {
                            FMessageBox.Show("Missing Width specification. Line:" + xtr.LineNumber);
                            sbuilder.Length = start;
                            continue;
                        }
                        sbuilder.Append(";");
                        sbuilder.Append(xtr.Value);
                        if (xtr.MoveToAttribute("Height") == false)
                        {
                            FMessageBox.Show("Missing Height specification. Line:" + xtr.LineNumber);
                            sbuilder.Length = start;
                            continue;
                        }
                        sbuilder.Append(";");
                        sbuilder.Append(xtr.Value);
                        if (xtr.MoveToAttribute("IconTop") == false)
                        {
                            FMessageBox.Show("Missing IconTop specification. Line:" + xtr.LineNumber);
                            sbuilder.Length = start;
                            continue;
                        }
                        sbuilder.Append(";");
                        sbuilder.Append(xtr.Value);
                        if (xtr.MoveToAttribute("IconLeft") == false)
                        {
                            FMessageBox.Show("Missing IconLeft specification. Line:" + xtr.LineNumber);
                            sbuilder.Length = start;
                            continue;
                        }
                        sbuilder.Append(";");
                        sbuilder.Append(xtr.Value);
                        sbuilder.Append(";");
                        // The three optional fields stay empty when absent, and Template is
                        // lowercased; Icon="a.png" Widget="w.swf" UniqueID="7" Width="100"
                        // Height="50" IconTop="0" IconLeft="0" alone gives
                        // "a.png;w.swf;7;100;50;0;0;;;;".
                        if (xtr.MoveToAttribute("DragBoundBox"))
                            sbuilder.Append(xtr.Value);
                        sbuilder.Append(";");
                        if (xtr.MoveToAttribute("DisableAutoScaling"))
                            sbuilder.Append(xtr.Value);
                        sbuilder.Append(";");
                        if (xtr.MoveToAttribute("Template"))
                            sbuilder.Append(xtr.Value.ToLower());
                        sbuilder.Append(";");

                    }
                }
                // Sent once, even when no widget qualified.
                FlashControl.CallFunction("LoadWidgets", sbuilder.ToString());
            }
            catch (Exception e2)
            {
                // A read error skips the LoadWidgets call, so the movie gets no widget list from
                // this run.
                FMessageBox.Show("Error reading widgets.xml " + e2.Message);
            }
            finally
            {
                if (xtr != null)
                    xtr.Close();
            }
        }

        #region Suspend/Activate
        /// <summary>
        /// Transitions: Activated goes to SuspendTimeout on Suspend, then Suspending in DoSuspend
        /// and Suspended at the end; Activate from Suspended goes to Activating, then Activating2
        /// in INIT_APP, then Activated, while the Pending states record a call that came mid-step.
        /// </summary>
        public object StateLock = new object(); //synchronize suspend/activate states

        /// <summary>
        /// Created on the first Suspend and re-armed afterwards; Activate disarms it to cancel a
        /// suspend that has not started.
        /// </summary>
        System.Threading.Timer deactTimer = null;

        /// <summary>
        /// Begin suspend.. We try to set the program to Suspend (releasing memory)
        /// but we could also resume while in suspend
        /// </summary>
        public void Suspend()
        {
            // Under UseFlash7 the control is never suspended.
            if (UseFlash7)
                return;

            Log.Write("Acquire Suspend Lock (" + ( State + ")" ));
            lock (StateLock)
            {
                // Only Activated arms the timer; ActivatePending and SuspendPending fall back to
                // Suspending, Activating becomes SuspendPending, Activating2 becomes
                // SuspendPending2, and any other state is left as it is.
                if (State == ControlState.Activated)
                {
                    Log.Write("Deactivate Timer");
                    // The timer fires after SuspendTime, taken from settings.xml with a default of
                    // 10000 ms, each time it is armed.
                    if (deactTimer == null)
                        deactTimer = new System.Threading.Timer(DoSuspend, null, SuspendTime, Timeout.Infinite);
                    else
                        deactTimer.Change(SuspendTime, Timeout.Infinite);
                    State = ControlState.SuspendTimeout;
                }
                else if (State == ControlState.ActivatePending)
                {
                    State = ControlState.Suspending;
                    Log.Write("State is ActivatePending return to Suspending");
                }
                else if (State == ControlState.SuspendPending)
                {
                    State = ControlState.Suspending;
                    Log.Write("State is SuspendPending return to Suspending");
                }
                else if (State == ControlState.Activating)
                {
                    State = ControlState.SuspendPending;
                    Log.Write("State is Activating switch to SuspendPending");
                }
                else if (State == ControlState.Activating2)
                {
                    State = ControlState.SuspendPending2;
                    Log.Write("State is Activating switch to SuspendPending");
                }
            }
            Log.Write("Deactivate Lock released");
        }

        /// <summary>
        /// Suspend callback: if we do not cancel this call we set
        /// the program on suspended state (control low quality and destroy
        /// wave process. 
        /// </summary>
        /// <param name="o"></param>
        public void DoSuspend(object o)
        {
            Log.Write("Acquire DoSuspend Lock (" + ( State + ")"));
            lock (StateLock)
            {
                // Any change since Suspend, such as Activate cancelling the timer, aborts the
                // suspend here.
                if (State != ControlState.SuspendTimeout)
                {
                    Log.Write("State is not SuspendTimeout, abort");
                    return;
                }
                State = ControlState.Suspending;
            }
            Log.Write("Setting quality to low (was " + FlashControl.Quality + ")");
            // The quality kept here is what Activate restores, and Activate refuses to resume from
            // Suspended while it is null.
            oldQuality = FlashControl.Quality;
            FlashControl.Quality = "low";
            if (ReloadOnDeactivate)
            {
                Log.Write("Sending close event");
                // With a reload, state stays Suspending here; DeactivateCont, run by the
                // CONT_DEACT command, later sets Suspended.
                FlashControl.CallFunction("RaiseEvent", "Closed\t\t@Suspend@");
            }
            else
            {
                // Without a reload the movie stays loaded; if Activate arrived meanwhile
                // (ActivatePending), the state still becomes Suspended so the Activate below can
                // resume from there.
                lock (StateLock)
                {
                    if (State == ControlState.ActivatePending)
                        State = ControlState.Suspended;
                    else
                    {
                        State = ControlState.Suspended;
                        return;
                    }
                }
                //abort suspency (p.e. call was made on backlight)
                Log.Write("ActivatePending, Activate again");
                Activate();
            }
            Log.Write("DoDeactivate Lock released");

        }

        /// <summary>
        /// Continue Suspency: wait for ThreadPool to end operations and then
        /// set the wave url to the idle movie.
        /// </summary>
        public void DeactivateCont()
        {
            // Waits on FEThreadPool before replacing the movie with idle.swf, then finishes the
            // suspend as DoSuspend does without a reload.
            Log.Write("Continue Deactivation");
            FEThreadPool.WaitForAll(0);
            FlashControl.LoadMovie("file://" + path + "\\idle.swf");

            lock (StateLock)
            {
                if (State == ControlState.ActivatePending)
                    State = ControlState.Suspended;
                else
                {
                    State = ControlState.Suspended;
                    return;
                }
            }
            //abort suspency (p.e. call was made on backlight)
            Log.Write("ActivatePending, Activate again");
            Activate();
        }

        /// <summary>
        /// Begin Activation phase: if we are on ActivatePending state
        /// we are probably redoing a Suspend call that initiated this 
        /// activation process.
        /// </summary>
        /// <returns>Report if we've redo the initialization process(false)</returns>
        public bool Activate()
        {
            if (UseFlash7)
                return false;

            Log.Write("Acquire Activation Lock (" + (State + ")" ));
            lock (StateLock)
            {
                // During Suspending the request is only recorded as ActivatePending; DoSuspend or
                // DeactivateCont calls Activate again once Suspended is reached.
                if (State == ControlState.Suspending)
                {
                    State = ControlState.ActivatePending;
                    return true;
                }
                else if (State == ControlState.SuspendPending)
                {
                    State = ControlState.Activating;
                    return true;
                }
                else if (State == ControlState.SuspendPending2)
                {
                    State = ControlState.Activating2;
                    return true;
                }
                else if (State == ControlState.SuspendTimeout)
                {
                    Log.Write("Activate: SuspendTimeout, cancel timer.");
                    deactTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    State = ControlState.Activated;
                    CommandsContainer.Activated();
                    return false;
                }
                else if (State == ControlState.Suspended)
                {
                    if (oldQuality != null)
                    {
                        Log.Write("Activating " + oldQuality);
                        State = ControlState.Activating;
                    }
                    else
                    {
                        Log.Write("Old Quality is null");
                        return false;
                    }
                }
                else
                {
                    Log.Write("Will not try to activate.");
                    return false;
                }
            }
            Log.Write("Activate lock released");

            // With a reload, INIT_APP from the new movie moves Activating to Activating2 and then
            // Activated, and the quality set here applies to the new movie.
            if (ReloadOnDeactivate)
            {
                Log.Write("Begun fwmainlite.swf loading");
                FlashControl.LoadMovie("file://\\Trusted\\fwmainlite.swf");

                FlashControl.Quality = oldQuality;
                oldQuality = null;
            }
            else
            {
                // Without a reload the widgets are told directly and the state reaches Activated
                // here.
                if (FSCommandsContainer != null)
                    FSCommandsContainer.RaiseEvent("Activated", "");
                FlashControl.Quality = oldQuality;
                oldQuality = null;
                // As in INIT_APP, a Suspend that came meanwhile (SuspendPending) runs now.
                bool doSuspend = false;
                lock (StateLock)
                {
                    doSuspend = State == ControlState.SuspendPending;
                    State = ControlState.Activated;
                }
                // A Suspend that came during this activation (SuspendPending) is replayed now from
                // Activated, so it arms the timer.
                if (doSuspend)
                    Suspend();
            }
            // True means an activation ran or was recorded, which pn_PowerOn needs in order to
            // know whether to defer PowerOn.
            return true;
        }
        #endregion

        /// <summary>
        /// Set by DoSuspend and cleared by Activate after restoring it, so it is non-null only
        /// while suspended.
        /// </summary>
        string oldQuality = null;
    }
}
