using System;
using System.Windows.Forms;

using BelteNo.Config;
using HostingLibrary;

namespace BelteNo
{
    /// <summary>
    /// A form that hosts a Flash settings movie and answers its FSCommand requests. GET requests
    /// read a setting from MainConfigProvider or the registry and write a pipe-joined string back
    /// into a movie variable. SET requests parse the movie's pipe-joined values and store them.
    /// </summary>
    public class MainConfigFlash : Form
    {
        /// <summary>
        /// Created in InitializeComponent by FlashInstanceCreator, using the UseFlash7 and
        /// UseFormThread settings. FL is the control it returns.
        /// </summary>
        private IFlashControl FlashPlayer;
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private System.Windows.Forms.MenuItem MnuClose;
        /// <summary>
        /// Docked to fill the whole 240x268 client area.
        /// </summary>
        private System.Windows.Forms.Control FL;

        public MainConfigFlash()
        {
            // This creates the player before Load runs, so MainConfigFlash_Load can subscribe to
            // FlashPlayer and load the movie.
            InitializeComponent();
        }

        private void MainConfigFlash_Load(object sender, EventArgs e)
        {
            // The handler is attached before LoadMovie, so commands the movie sends as soon as it
            // starts reach FL_FSCommand.
            FlashPlayer.FSCommand += new FSCommandEventHandler(this.FL_FSCommand);
            FlashPlayer.LoadMovie("file://\\Trusted\\fwsettings.swf");
        }

        /// <summary>
        /// Every request has the form COMMAND plus pipe-separated args. The first arg names the
        /// setting. Command names, setting names and the stored values used below are compared
        /// case-sensitively. A request with an unmatched command or setting name does nothing.
        /// </summary>
        private void FL_FSCommand(object sender, FSCommandEventArgs e)
        {
            if (e.command == "GET")
            {
                // For GET, commandArgs[1] is the name of the ActionScript variable that receives
                // the reply. For example, the args "QUALITY|_root.q" set _root.q.
                String[] commandArgs = e.args.Split('|');

                switch (commandArgs[0])
                {
                    case "QUALITY": //GET|QUALITY|{ActionScriptObjectToSet}
                        //Performance configuration - quality
                        {
                            String q = MainConfigProvider.GetConfig("Quality");
                            // An unset quality is reported as "high".
                            if (q == "")
                                q = "high";

                            FlashPlayer.SetVariable(commandArgs[1], q);
                        }
                        break;
                    case "HAPTIC": //GET|HAPTIC|{ActionScriptObjectToSet}
                        //Touch feedack
                        {
                            String imp = MainConfigProvider.GetConfig("HapticTimeout");
                            // Only the exact string "0" means off. Off is reported as "30|false",
                            // so the movie still gets a timeout value to display. A stored value
                            // of 50 gives "50|true".
                            if (imp != "0") //ON
                                FlashPlayer.SetVariable(commandArgs[1], imp + "|true");
                            else //OFF
                                FlashPlayer.SetVariable(commandArgs[1], "30|false");
                        }
                        break;
                    case "SCALING": //GET|SCALING|{ActionScriptObjectToSet}
                        //Scaling request
                        {
                            String scaling = null;

                            String i = MainConfigProvider.GetConfig("BarButtonMarginIncrease");
                            // An empty margin falls back to 160.
                            if (i != "")
                                scaling = i + "|";
                            else //Default value
                                scaling = "160|";

                            String force = MainConfigProvider.GetConfig("ForceScaling");
                            // ForceScaling defaults to on. Empty or "true" gives true, and any
                            // other text gives false. For example, empty settings give "160|true".
                            FlashPlayer.SetVariable(commandArgs[1], scaling + (force == "" || force == "true" ? "true" : "false"));
                        }
                        break;
                    case "TODAY": //GET|TODAY|{ActionScriptObjectToSet}
                        //Today plugin size change
                        {
                            // OpenSubKey returns null when the key is absent. The else branch then
                            // sends the same default reply as an unset height.
                            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\FEWidgets");
                            if (rk != null)
                            {
                                String rets = "";

                                Object ho = rk.GetValue("TodayHeight");
                                // The reply is portrait|landscape|on|hasLandscape. A TodayHeight
                                // of 0 counts as unset.
                                if (ho != null && (int)ho != 0) //Some height defined
                                {
                                    Object loho = rk.GetValue("TodayHeightL");
                                    if (loho != null && (int)loho != 0) //Has landscape size seperate
                                    {
                                        // For example, heights 80 and 120 give "80|120|true|true".
                                        rets = ((int)ho).ToString() + "|" + ((int)loho).ToString() + "|true|true";
                                    }
                                    else //One size for all
                                    {
                                        // If the landscape value is missing or 0, it is sent as 0
                                        // with hasLandscape false, for example "80|0|true|false".
                                        rets = ((int)ho).ToString() + "|" + (loho != null ? (int)loho : 0).ToString() + "|true|false";
                                    }
                                }
                                else //The default
                                    rets = Height.ToString() + "|0|false|false";
                                rk.Close();
                                String trayval = MainConfigProvider.GetConfig("HideTray");
                                // HideTray defaults to true and is appended as the fifth field in
                                // both branches.
                                if (trayval == "")
                                    trayval = "true";
                                FlashPlayer.SetVariable(commandArgs[1], rets + "|" + trayval);
                            }
                            else
                            {
                                String trayval = MainConfigProvider.GetConfig("HideTray");
                                if (trayval == "")
                                    trayval = "true";
                                FlashPlayer.SetVariable(commandArgs[1], Height.ToString() + "|0|false|false|" + trayval);
                            }
                        }
                        break;
                    case "PERFORMANCE": //GET|PERFORMANCE|{ActionScriptObjectToSet}
                        //Performance configuration - render quality on drag
                        {
                            String i = MainConfigProvider.GetConfig("QualityOnDrag");
                            // This maps the stored text to the movie's index. Empty gives 0,
                            // "medium" gives 1, and any other value gives 2.
                            if (i == "") //OFF
                                FlashPlayer.SetVariable(commandArgs[1], "0");
                            else if (i == "medium") //Medium
                                FlashPlayer.SetVariable(commandArgs[1], "1");
                            else //Low
                                FlashPlayer.SetVariable(commandArgs[1], "2");
                        }
                        break;
                    case "BATTERY": //GET|BATTERY|{ActionScriptObjectToSet}
                        //Battery saving settings
                        {
                            // ToLower means these two flags match regardless of case, unlike
                            // SuspendOnPowerOff below, which is passed through as stored.
                            String rof = MainConfigProvider.GetConfig("ReloadOnDeactivate").ToLower();
                            String bs = MainConfigProvider.GetConfig("BatterySaving").ToLower();
                            String sop = MainConfigProvider.GetConfig("SuspendOnPowerOff");
                            string rets;
                            // Mode 2 is suspend and reload. It needs both flags true.
                            if (bs == "true" && rof == "true")
                            {
                                rets = "2|";
                                if (sop == "")
                                    rets += "false";
                                else
                                    rets += sop;
                            }
                            else
                            {
                                if (bs == "true") //Suspend
                                {
                                    // With saving on, an empty or "false" reload flag is mode 1.
                                    // Any other reload text falls back to mode 0.
                                    if (rof == "false" || rof == "") //Suspend and poweroff
                                        rets = "1|" + (sop == "" ? "false" : sop);
                                    else //Suspend (power's on) and poweroff
                                        rets = "0|" + (sop == "" ? "false" : sop);
                                }
                                else //Don't suspend
                                    rets = "0|" + (sop == "" ? "false" : sop);
                            }

                            // SuspendTime is stored in milliseconds and defaults to 10000.
                            String i = MainConfigProvider.GetConfig("SuspendTime");
                            if (i == "") //Default
                                i = "10000";

                            // Integer division truncates to whole seconds. For example, 15500
                            // gives 15. Empty settings with BatterySaving "true" give
                            // "1|false|10".
                            rets += ("|" + (int.Parse(i) / 1000).ToString()); //Seconds

                            FlashPlayer.SetVariable(commandArgs[1], rets);
                        }
                        break;
                }
            }
            else if (e.command == "SET")
            {
                String[] commandArgs = e.args.Split('|');

                switch (commandArgs[0])
                {
                    // The value is stored as sent, with no check against low, medium or high.
                    case "QUALITY": //SET|QUALITY|{Value - low, medium, high|
                        //Performance configuration - quality
                        MainConfigProvider.SetConfig("Quality", commandArgs[1]);
                        break;
                    // When the on flag is not "true", 0 is stored. A later GET reads 0 as off and
                    // reports "30|false".
                    case "HAPTIC": //SET|HAPTIC|{Value, 0-OFF or X>0-ON|{On? - true or false}
                        //Touch feedack
                        if (commandArgs[2] == "true") //ON
                            MainConfigProvider.SetConfig("HapticTimeout", commandArgs[1]);
                        else //OFF
                            MainConfigProvider.SetConfig("HapticTimeout", "0");
                        break;
                    case "SCALING": //SET|SCALING|{BarIncrease}|{ForceScaling - true or false}
                        //Scaling request
                        MainConfigProvider.SetConfig("BarButtonMarginIncrease", commandArgs[1]);
                        MainConfigProvider.SetConfig("ForceScaling", commandArgs[2]);
                        break;
                    // Regardless of the comment above, the code reads portrait height from
                    // commandArgs[1], landscape height from [2], the on flag from [3], the
                    // has-landscape flag from [4] and HideTray from [5]. That is the same order
                    // the GET reply uses.
                    case "TODAY": //SET|TODAY|{Portrait height}|{On? - true or false}|{Landscape height}|{Has landscape height? - true or false}|{HideTray - true or false}
                        //Today plugin size change
                        if (commandArgs[3] == "true")
                        {
                            // The key is created when Software\FEWidgets does not exist yet.
                            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\FEWidgets");
                            // Heights are stored as integers, which is what the GET branch casts
                            // them back to.
                            rk.SetValue("TodayHeight", int.Parse(commandArgs[1]));
                            if (commandArgs[4] == "true")
                                rk.SetValue("TodayHeightL", int.Parse(commandArgs[2]));
                            else
                                rk.SetValue("TodayHeightL", 0);
                            rk.Close();
                        }
                        else
                        {
                            // Turning the feature off zeroes both heights. GET then reports the
                            // form height and false flags.
                            Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("Software\\FEWidgets");
                            rk.SetValue("TodayHeight", 0);
                            rk.SetValue("TodayHeightL", 0);
                            rk.Close();
                        }
                        // HideTray is saved whether or not the size feature is on.
                        MainConfigProvider.SetConfig("HideTray", commandArgs[5]);
                        break;
                    // A value other than 0, 1 or 2 leaves QualityOnDrag unchanged.
                    case "PERFORMANCE": //SET|PERFORMANCE|{Value: 0-OFF, 1-medium, 2-low}
                        //Performance configuration - render quality on drag
                        if (commandArgs[1] == "0") //OFF
                            MainConfigProvider.SetConfig("QualityOnDrag", "");
                        else if (commandArgs[1] == "1") //Medium
                            MainConfigProvider.SetConfig("QualityOnDrag", "medium");
                        else if (commandArgs[1] == "2") //Low
                            MainConfigProvider.SetConfig("QualityOnDrag", "low");
                        break;
                    // This is the inverse of the BATTERY GET mapping. Each mode writes a flag pair
                    // that GET maps back to the same mode.
                    case "BATTERY": //SET|BATTERY|{Value: 0-no suspend, 1-suspend, 2-suspend n reload}|{Suspend on poweroff - true or false}|{Suspend time - seconds}
                        if (commandArgs[1] == "0") //OFF
                        {
                            MainConfigProvider.SetConfig("BatterySaving", "false");
                            MainConfigProvider.SetConfig("ReloadOnDeactivate", "false");
                            // Mode 0 ignores commandArgs[2] and always turns suspend on power-off
                            // off.
                            MainConfigProvider.SetConfig("SuspendOnPowerOff", "false");
                        }
                        else if (commandArgs[1] == "1") //Suspend
                        {
                            MainConfigProvider.SetConfig("BatterySaving", "true");
                            MainConfigProvider.SetConfig("ReloadOnDeactivate", "false");
                            MainConfigProvider.SetConfig("SuspendOnPowerOff", commandArgs[2]);
                        }
                        else
                        {
                            MainConfigProvider.SetConfig("BatterySaving", "true");
                            MainConfigProvider.SetConfig("ReloadOnDeactivate", "true");
                            MainConfigProvider.SetConfig("SuspendOnPowerOff", commandArgs[2]);
                        }
                        // The movie sends whole seconds. They are stored as milliseconds, so 15
                        // becomes "15000" and a later GET turns it back into 15.
                        MainConfigProvider.SetConfig("SuspendTime", (int.Parse(commandArgs[3]) * 1000).ToString());
                        break;
                }
            }
        }

        private void MnuClose_Click(object sender, EventArgs e)
        {
            // Close is the only item on the form's menu.
            this.Close();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Components added to the container are released with it. The Flash player is handled
            // separately below.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            // FlashPlayer is not held in components, so it is released here separately, only when
            // disposing. It is then set to null so that a second Dispose call skips it.
            if (disposing && FlashPlayer != null)
            {
                FlashPlayer.Dispose();
                FlashPlayer = null;
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.MnuClose = new System.Windows.Forms.MenuItem();

            if (MainConfigProvider.GetConfig("UseFormThread").ToLower() == "true")
                FlashPlayer = FlashInstanceCreator.CreatePlayer(MainConfigProvider.GetConfig("UseFlash7").ToLower() == "true", this, true);
            else
                FlashPlayer = FlashInstanceCreator.CreatePlayer(MainConfigProvider.GetConfig("UseFlash7").ToLower() == "true", this, false);
            FL = FlashPlayer.GetControl();

            this.SuspendLayout();

            // mainMenu1 - config
            this.mainMenu1.MenuItems.Add(this.MnuClose);

            // MnuClose
            this.MnuClose.Text = "Close";
            this.MnuClose.Click += new EventHandler(MnuClose_Click);

            // FL
            this.FL.Dock = System.Windows.Forms.DockStyle.Fill;
            this.FL.Location = new System.Drawing.Point(0, 0);
            this.FL.Name = "FL";
            this.FL.Size = new System.Drawing.Size(240, 268);
            this.FL.TabIndex = 1;

            // MainConfigFlash
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.FL);
            this.Menu = this.mainMenu1;
            this.Name = "MainConfigFlash";
            this.Text = "Main Configuration";
            this.Load += new EventHandler(MainConfigFlash_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
