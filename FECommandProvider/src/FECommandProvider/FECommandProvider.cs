/*
 * Implements a command provider that a host container drives by command name: DoCommand splits a
 * comma- or pipe-separated argument string for each command, does phone, Outlook, radio, registry,
 * media, image or web work, and hands results back through _Container.SetVariable. The container
 * must set Container and call Initialize before it runs commands that use Outlook, the radio
 * manager or the sound-profile monitor. Status and registry subscriptions are reference counted in
 * two dictionaries of SuscribedEvent, and change callbacks become _Container.RaiseEvent calls
 * whose names end in "Changed". Dispose releases the monitors and every remaining subscription.
 */
using System;
using System.Collections.Generic;
using Win32API = BelteNo.Win32API;
using Microsoft.WindowsMobile.Status;
using Microsoft.WindowsMobile.PocketOutlook;
using BelteNo;

namespace FECommandProvider
{
  /// <summary>
  /// Main Class of plugin. This is the glue between the engine and the plugin that implements commands
  /// </summary>
  public class FECommandProvider : BelteNo.Plugins.Interfaces.ICommandProvider
  {
    #region Declarations y construction

    // event delegate for status events
    ChangeEventHandler StateChangedHandler;
    //store suscribe status events
    Dictionary<SystemProperty, SuscribedEvent> Events = new Dictionary<SystemProperty, SuscribedEvent>();

    // event delegate for registry events
    ChangeEventHandler RegStateChangedHandler;
    // dictionary to store registry subscribed events
    Dictionary<int, SuscribedEvent> RegEvents = new Dictionary<int, SuscribedEvent>();
    //Boolean object for synchronized access to the radio device manager
    // I use an individual object for each synchronized object because each object has different contention rates
    // also to improve code reading (you always know what field will be locked 
    Object RadioSyncRoot = new Object();
    // object holding radio device handler access
    RadioDeviceManager radioMan;
    //object to hold the plugin reference to its container
    BelteNo.Plugins.Interfaces.ICommandsContainer _Container;

    // radio events 
    RegistryMonitor rState;

    // outlook folder notifications
    OutlookNotifier Outlook;
    

    /// <summary>
    /// Constructor
    /// </summary>
    public FECommandProvider()
    {
      #region event delegates declaration
      // The handler is built once and kept in a field, so Dispose can detach the same delegate
      // instance that Suscribe attaches to each SystemState.
      StateChangedHandler = new ChangeEventHandler(state_Changed);
      // Dispose detaches this delegate from each registry state. RegSuscribe attaches a new
      // delegate for the same method, and -= still matches it because delegates compare by target
      // and method.
      RegStateChangedHandler = new ChangeEventHandler(reg_state_Changed);
      #endregion
    }

    /// <summary>
    /// Dispose all resources
    /// </summary>
    public void Dispose()
    {

      #region Outlook events

      // Each monitor is disposed and its field set to null, so a second Dispose call skips it
      // instead of disposing it again.
      if (Outlook != null)
      {
        Outlook.Dispose();
        Outlook = null;
      }

      #endregion

      #region radio events
      if (radioMan != null)
      {
        radioMan.Dispose();
        radioMan = null;
      }
      #endregion

      #region sound theme events
      if (rState != null)
      {
        rState.Dispose();
        rState = null;
      }
      #endregion

      #region status events
      // Every status subscription is released whatever its subscriber count. The handler is
      // removed before the state is disposed. The dictionary is cleared only after the loop,
      // because changing it inside the foreach would throw.
      foreach (SuscribedEvent se in Events.Values)
      {
        se.state.Changed -= StateChangedHandler;
        se.Dispose();
      }
      Events.Clear();
      #endregion

      #region registry events
      // Registry subscriptions are released the same way. Their dictionary is cleared after the
      // handler fields are reset.
      foreach (SuscribedEvent se in RegEvents.Values)
      {
        se.state.Changed -= RegStateChangedHandler;
        se.Dispose();
      }
      #endregion

      // The handler fields are cleared only after both loops, since the loops need them for -=.
      StateChangedHandler = null;
      RegStateChangedHandler = null;
      RegEvents.Clear();
    }

    #endregion

    #region ICommandProvider members

    /// <summary>
    /// Publish the know commands to others that maybe interested
    /// </summary>
    public string[] Commands
    {
      get
      {
        // A new array is built on each get, so a caller that changes the returned array does not
        // affect later reads.
        string[] commands = { "CONTACT_IMG", "S2P_STATUS", "S2P_COMMAND", "DELETE_FILE", "POOM_EVENT_UNSUSC", "POOM_EVENT_SUSC", "EXTRACT_ICON", "GET_URL", 
                              "REG_EVENT_SUSCRIBE", "REG_EVENT_UNSUSCRIBE", "SET_REGION", "GET_REGION",
                        "SET_SOUND_PROFILE", "GET_SOUND_PROFILE", "GET_SYS_VALUE", "SELECT_EXISTING_CONTACT",
                        "CONTACT_INFO", "GET_RADIO_STATUS", "SET_RADIO_STATUS",
                         "STATUS_EVENT_UNSUSCRIBE", "STATUS_EVENT_SUSCRIBE","GET_APPOINTMENTS",
                        "GET_TASKS", "GET_RSSFEED","GET_WEATHER"};
        return commands;
      }
    }

    
    /// <summary>
    /// This is called by the instancer, we need to wirte it somewhere so the provider can call it sometimes for informing an event.
    /// </summary>
    public BelteNo.Plugins.Interfaces.ICommandsContainer Container
    {
      // The provider can only write this property. Every command result and every raised event
      // goes through _Container, so it must be set before any command runs or any monitor reports
      // a change.
      set { _Container = value; }
    }

    /// <summary>
    /// command: command name this provider has to execute
    /// arguments: extra string to process the command, the provider has to know how to parse this string
    /// </summary>
    public void DoCommand(string cmd, string arguments)
    {
      // Switch sections in C# share one scope. So cmds and the locals declared in CONTACT_IMG (c,
      // orig, width, height) are reused by later cases.
      string[] cmds = null;

      // Matching is case-sensitive. An unknown command name matches no case and does nothing.
      switch (cmd) 
      {
          #region GET_WEATHER
          case "GET_WEATHER":
              // arguments is only the name of the variable that receives the weather text.
              _Container.SetVariable(arguments, Weather.Get());
              break;
          #endregion
          #region GET_RSSFEED
          case "GET_RSSFEED":
              // The expected form is "source|variable". cmds[1] gets the feed text, or an empty
              // string when the fetch returns null or throws. A thrown error's message is also
              // shown.
              cmds = arguments.Split(new char[] { '|' });
              try
              {
                  string data = Navigator.GetRSS(cmds[0]);
                  if (data == null)
                  {
                      _Container.SetVariable(cmds[1], "");
                  }
                  else
                  {
                      _Container.SetVariable(cmds[1], data);
                  }
              }
              catch (Exception ex)
              {
                  _Container.SetVariable(cmds[1], "");
                  FMessageBox.Show(ex.Message);
              }

              break;
          #endregion
          #region POOM_EVENT_UNSUSC

          case "POOM_EVENT_UNSUSC":
              // Outlook is created in Initialize, and a lock on a null reference throws, so
              // Initialize must have run first. The lock serializes changes to the folder
              // notifications.
              lock (Outlook)
              {

                  OutlookFolder of ;
                  // The folder name is parsed case-insensitively. On failure, the break inside the
                  // catch leaves the whole switch and releases the lock without touching the
                  // notifications.
                  try
                  {
                      of = (OutlookFolder)Enum.Parse(typeof(OutlookFolder), arguments, true);
                  }
                  catch
                  {
                      FMessageBox.Show("POOM_EVENT_UNSUSC: Invalid Folder");
                      break;
                  }
                  Outlook.RemoveNotification(of);
              }
              break;
          #endregion
          #region POOM_EVENT_SUSC
          case "POOM_EVENT_SUSC":
              // This mirrors POOM_EVENT_UNSUSC but adds the folder. The FolderChanged handler that
              // forwards changes to the container is wired in Initialize.
              lock (Outlook)
              {

                  OutlookFolder of;
                  try
                  {
                      of = (OutlookFolder)Enum.Parse(typeof(OutlookFolder), arguments, true);
                  }
                  catch
                  {
                      FMessageBox.Show("POOM_EVENT_SUSC: Invalid Folder");
                      break;
                  }
                  Outlook.AddNotification(of);
              }
              break;
          #endregion

          case "GET_APPOINTMENTS":
              // The shared session is taken by reference and released after the lock. The session
              // object itself is the lock object for this Outlook work.
              OutlookSession inst = SharedOutlookSession.Reference();
              lock (inst)
              {
                   // The expected form is "variable,count[,extra]". cmds[1] must parse as an int.
                   // cmds[2] is passed on when present, otherwise null.
                   cmds = arguments.Split(new char[] { ',' });
                   string appoints = Outlook.GetNextAppointments(int.Parse(cmds[1]), (cmds.Length > 2 ? cmds[2] : null));

                   _Container.SetVariable(cmds[0], appoints);
              }
              SharedOutlookSession.Release();
              break;

          case "GET_TASKS":
              OutlookSession instTask = SharedOutlookSession.Reference();
              lock (instTask)
              {
                  cmds = arguments.Split(new char[] { ',' });
                  // filter
                  OutlookNotifier.TaskFilter tfilter = OutlookNotifier.TaskFilter.None;
                  // cmds[1] is compared lower-cased. "all" sets both Overdued and DueToday,
                  // "overdued" sets only Overdued, and any other word falls back to DueToday.
                  cmds[1] = cmds[1].ToLower();
                  if (cmds[1] == "all")
                      tfilter = OutlookNotifier.TaskFilter.Overdued | OutlookNotifier.TaskFilter.DueToday;
                  else if (cmds[1] == "overdued")
                      tfilter = OutlookNotifier.TaskFilter.Overdued;
                  else
                      tfilter = OutlookNotifier.TaskFilter.DueToday;


                  // The optional cmds[2] is passed on, or null when absent. The optional cmds[3]
                  // becomes true only when it reads "true" in any case, so "yes" or a missing
                  // fourth field gives false.
                  string tasks = Outlook.GetTasks(tfilter, (cmds.Length > 2 ? cmds[2] : null), (cmds.Length > 3 ? (cmds[3].ToLower() == "true" ? true : false) : false));

                  _Container.SetVariable(cmds[0], tasks);
              }
              SharedOutlookSession.Release();
              break;
          #region CONTACT_IMG

          case "CONTACT_IMG":
              #region extract arguments

              // The expected form is "oid,outputFile,variable,width,height,browse". cmds[1] is the
              // path of the JPEG to write and cmds[2] the result variable.
              cmds = arguments.Split(new char[] { ',' });
              string oid = cmds[1];

              #endregion

              #region obtain contact

              OutlookSession _inst = SharedOutlookSession.Reference();
              System.Drawing.Image img = null;
              string numbSq = "";

              Contact c = null;
              System.Drawing.Bitmap resized = null;
              int width = 0, height = 0;
              lock (_inst)
              {
                  // cmds[0] is inserted unquoted into the Oid restriction, and only the first
                  // matching contact is used.
                  ContactCollection _c = _inst.Contacts.Items.Restrict("[Oid]=" + cmds[0]);
                  if (_c.Count != 0)
                  {
                      c = _c[0];
                      if (c.MobileTelephoneNumber != null)
                          numbSq += c.MobileTelephoneNumber;
                      numbSq += "|";
                      if (c.HomeTelephoneNumber != null)
                          numbSq += c.HomeTelephoneNumber;
                      if (c.Home2TelephoneNumber != null)
                          numbSq += c.Home2TelephoneNumber;
                      numbSq += "|";
                      if (c.BusinessTelephoneNumber != null)
                          numbSq += c.BusinessTelephoneNumber;
                      if (c.Business2TelephoneNumber != null)
                          numbSq += c.Business2TelephoneNumber;

                      // Width and height are parsed only when a contact is found. They are the
                      // exact size of the saved JPEG.
                      width = int.Parse(cmds[3]);
                      height = int.Parse(cmds[4]);
                      img = c.Picture;
                  }
              }
              // The session is released before any dialog opens, so the file selector and message
              // boxes run outside the session lock.
              SharedOutlookSession.Release();

              #endregion

              #region contact not ok
              // When no contact matches, the result is "|false", with no numbers.
              if (c == null)
              {
                  _Container.SetVariable(cmds[2], "|false");
                  break;

              }
              c = null;
              #endregion
              #region find selecction

              // Only when cmds[5] is exactly "true" is the user offered a .jpg or .bmp instead of
              // the contact picture. A picked file is resized to width x height, replaces the
              // output file, and sets the result to the numbers plus "|true". The break then
              // leaves the switch.
              if (cmds[5] == "true")
              {
                  if (FMessageBox.Show("Do you want to browse for a picture?", "", System.Windows.Forms.MessageBoxButtons.YesNo) ==
                      System.Windows.Forms.DialogResult.Yes)
                  {

                      BelteNo.FileSelector sel = new BelteNo.FileSelector();
                      sel.StartPath = BelteNo.Config.ConfigProvider.AppPath;
                      sel.Pattern = "*.jpg|*.bmp";
                      sel.ShowDialog();
                      if (sel.SelectedFile != null)
                      {
                          try
                          {
                              resized = ImageHelper.Resize(sel.SelectedFile, width, height);
                              if (System.IO.File.Exists(cmds[1]))
                              {
                                  System.IO.File.Delete(cmds[1]);
                              }
                              using (System.IO.FileStream fs = System.IO.File.Create(cmds[1]))
                                  resized.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                              _Container.SetVariable(cmds[2], numbSq + "|true");
                              resized.Dispose();
                              sel.Dispose();
                              sel = null;
                              break;
                          }
                          catch (Exception ex)
                          {
                              // If the resize or the write fails, only the message is shown, and
                              // the code falls through to the contact's own picture.
                              BelteNo.FMessageBox.Show(ex.Message);
                          }
                      }
                      sel.Dispose();
                      sel = null;
                  }

              }


              #endregion
              #region contact not ok
              // A contact without a picture still returns its numbers, ending in "|false", for
              // example "555|||false".
              if (img == null)
              {
                  _Container.SetVariable(cmds[2], numbSq + "|false");
                  break;
              }
              #endregion


              #region extarct image ok
              // The picture is copied into a Bitmap and the source is disposed. A picture that is
              // not already width x height is stretched to that exact size without keeping its
              // aspect ratio; for example, a 96x120 picture is drawn into 48x48.
              System.Drawing.Bitmap orig = new System.Drawing.Bitmap(img);
              img.Dispose();
              if (orig.Width != width || orig.Height != height)
              {
                  System.Drawing.Bitmap newImage = null;
                  newImage = new System.Drawing.Bitmap(width, height);
                  using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(newImage))
                  {

                      gr.DrawImage(orig,
                          new System.Drawing.Rectangle(0, 0, newImage.Width, newImage.Height),
                          new System.Drawing.Rectangle(0, 0, orig.Width, orig.Height),
                          System.Drawing.GraphicsUnit.Pixel);
                  }
                  orig.Dispose();
                  orig = newImage;
              }
              // Any existing output file is deleted first, then File.Create writes the JPEG fresh.
              if (System.IO.File.Exists(cmds[1]))
              {
                  System.IO.File.Delete(cmds[1]);
              }
              using (System.IO.FileStream fs = System.IO.File.Create(cmds[1]))
                  orig.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
              // A result such as "555|||true" gives the caller the numbers and tells it that the
              // image file now exists.
              _Container.SetVariable(cmds[2], numbSq + "|true");
              orig.Dispose();

          #endregion

              break;
          #endregion
          #region S2P_STATUS
          case "S2P_STATUS":
              // The variable gets "0" when playing and "1" otherwise, followed directly by the
              // title, so a playing track named Song gives "0Song".
              _Container.SetVariable(arguments, (S2PControl.IsPlaying() ? "0" : "1") + S2PControl.CurrentTitle());
              break;
          #endregion
          #region S2P_COMMAND
          case "S2P_COMMAND":
              // Play and Pause both call S2PControl.Play. Any other word does nothing.
              switch (arguments)
              {
                  case "Play":

                      S2PControl.Play();
                      break;
                  case "Pause":
                      S2PControl.Play();
                      break;
                  case "Next":
                      S2PControl.Next();
                      break;
                  case "Prev":
                      S2PControl.Prev();
                      break;

              }
              break;
          #endregion
          #region DELETE_FILE

          case "DELETE_FILE":
              // I am disabling the possibility of deleting arbitrary files to prevent cracker using
              // this command to attack
              if (IsInsideFolder(arguments, _Container.AppPath))
              {
                  try
                  {
                      // Only paths under _Container.AppPath reach this point. A failed delete
                      // shows a message, and paths outside that folder are ignored without any
                      // message.
                      System.IO.File.Delete(arguments);

                  }
                  catch
                  {
                      FMessageBox.Show("Could not delete " + arguments);
                  }
              }

              break;
          #endregion
          #region EXTRACT_ICON

          case "EXTRACT_ICON":

              // extract arguments
              cmds = arguments.Split(new char[] { ',' });

              // sizes
              orig = null;
              // The expected form is "source,outputFile,variable,browse,big[,WxH]". When big is
              // "true" the default size is 32x32; anything else gives 16x16.
              bool isBig = cmds[4] == "true";
              int normalImageSize = 0;
              width = (isBig ? 32 : 16);
              height = (isBig ? 32 : 16);

              // checar si estan seteadas las medias
              if (cmds.Length == 6)
              {
                  // A sixth field such as "48x40" overrides the default: the text before the x
                  // gives width 48 and the text after it gives height 40.
                  width = int.Parse(cmds[5].Substring(0, cmds[5].IndexOf('x')));
                  height = int.Parse(cmds[5].Substring(cmds[5].IndexOf('x') + 1));
              }
              // tomo la seleccion de la foto

              if (cmds[3] == "true")
              {
                  if (FMessageBox.Show("Do you want to browse for a picture?", "", System.Windows.Forms.MessageBoxButtons.YesNo) ==
                      System.Windows.Forms.DialogResult.Yes)
                  {
                      FileSelector sel = new FileSelector();
                      sel.StartPath = BelteNo.Config.ConfigProvider.AppPath;
                      sel.Pattern = "*.jpg|*.bmp";
                      sel.ShowDialog();
                      if (sel.SelectedFile != null)
                      {
                          try
                          {
                              // A successful pick saves the resized image, sets the variable to
                              // "true" and leaves the switch. If the resize throws, orig stays
                              // null and the icon path below runs.
                              orig = ImageHelper.Resize(sel.SelectedFile, width, height);
                              if (System.IO.File.Exists(cmds[1]))
                              {
                                  System.IO.File.Delete(cmds[1]);
                              }
                              using (System.IO.FileStream fs = System.IO.File.Create(cmds[1]))
                                  orig.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                              _Container.SetVariable(cmds[2], "true");
                              orig.Dispose();
                              sel.Dispose();
                              sel = null;
                              break;
                          }
                          catch (Exception ex)
                          {
                              BelteNo.FMessageBox.Show(ex.Message);
                          }
                      }
                      sel.Dispose();
                      sel = null;
                  }

              }
              // si no cargaron una foto en vez de la imagen del icono
              if (orig == null)
              {
                  // chequeamos si es un .mscr, si lo es se obtiene siempre la "ent" el icono de la entidad
                  if (cmds[0].EndsWith(".mscr"))
                  {
                      // An .mscr source gets no icon extraction; the result word is "exe".
                      _Container.SetVariable(cmds[2], "exe");
                      break;
                  }
                  else if (cmds[0].EndsWith(".lnk"))
                  {
                      // si es un link, chequemos si lo que apunta no es un exe
                      System.IO.StreamReader sr = System.IO.File.OpenText(cmds[0]);
                      // The shortcut text is split on '#', and the part after the first '#' is
                      // taken as the target. A quoted target is cut at its closing quote. A
                      // "?outres.dll," target switches the source to \Windows\outres.dll and
                      // parses the text after those 12 characters as the number passed to the
                      // extractor. Any other target is cut at its first space, so \Windows\a.exe
                      // -x gives \Windows\a.exe.
                      string[] values = sr.ReadToEnd().Split('#');
                      sr.Close();
                      if (values[1][0] == '"')
                          cmds[0] = values[1].Substring(1, (values[1].IndexOf('"', 1) - 1));
                      else if (values[1].IndexOf("?outres.dll,")!=-1)
                      {
                          cmds[0] = @"\Windows\outres.dll";
                          normalImageSize = int.Parse(values[1].Substring(values[1].IndexOf("?outres.dll,") + 12));
                      }
                      else if (values[1].IndexOf(' ') != -1)
                          cmds[0] = values[1].Substring(0, values[1].IndexOf(' '));
                      else cmds[0] = values[1];
                      // A target that is not an .exe, unless it came from outres.dll, reports
                      // "lnk" and saves nothing.
                      if (!cmds[0].EndsWith(".exe") && normalImageSize == 0)
                      {
                          _Container.SetVariable(cmds[2], "lnk");
                          break;
                      }
                      
                  }

                  // buscamos el iconMina
                  System.Drawing.Icon ico = IconExtractor.ExtractIconFromExe(cmds[0], isBig,normalImageSize);
                  // When no icon can be extracted the result is "exe". Otherwise the icon's bitmap
                  // goes on to the resize below.
                  if (ico != null)
                      orig = IconExtractor.GetBitmap(ico);
                  else
                  {
                      _Container.SetVariable(cmds[2], "exe");
                      break;
                  }
              }

              // si esta ok obtuve el icono
              if (orig != null)
              {
                  // This is the same stretch-and-save as in CONTACT_IMG; for example, a 32x32 icon
                  // is drawn into a 48x40 bitmap. The result word here is "true".
                  if (orig.Width != width || orig.Height != height)
                  {
                      System.Drawing.Bitmap newImage = null;
                      newImage = new System.Drawing.Bitmap(width, height);
                      using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(newImage))
                      {

                          gr.DrawImage(orig,
                              new System.Drawing.Rectangle(0, 0, newImage.Width, newImage.Height),
                              new System.Drawing.Rectangle(0, 0, orig.Width, orig.Height),
                              System.Drawing.GraphicsUnit.Pixel);
                      }
                      orig.Dispose();
                      orig = newImage;
                  }
                  if (System.IO.File.Exists(cmds[1]))
                  {
                      System.IO.File.Delete(cmds[1]);
                  }
                  using (System.IO.FileStream fs = System.IO.File.Create(cmds[1]))
                      orig.Save(fs, System.Drawing.Imaging.ImageFormat.Jpeg);
                  _Container.SetVariable(cmds[2], "true");
                  orig.Dispose();
              }
              else
              {
                  _Container.SetVariable(cmds[2], "exe");
              }
              break;

          #endregion
          #region GET_URL

          case "GET_URL":
              // This uses the same "source|variable" handling as GET_RSSFEED, but calls
              // Navigator.GetUrl.
              cmds = arguments.Split(new char[] { '|' });
              try
              {
                  string data = Navigator.GetUrl(cmds[0]);
                  if (data == null)
                  {
                      _Container.SetVariable(cmds[1], "");
                  }
                  else
                  {
                      _Container.SetVariable(cmds[1], data);
                  }
              }
              catch (Exception ex)
              {
                  _Container.SetVariable(cmds[1], "");
                  FMessageBox.Show(ex.Message);
              }
              break;
          #endregion
          #region SET_SOUND_PROFILE
          case "SET_SOUND_PROFILE":
              #region extract arguments

              cmds = arguments.Split(new char[] { ',' });

              #endregion

              #region extract sound type
              Win32API.SoundType st = Win32API.SoundType.On;
              try
              {
                  // cmds[0] names a SoundType value, matched case-insensitively. Other fields are
                  // ignored, and an unknown name shows a message and changes nothing.
                  st = (Win32API.SoundType)Enum.Parse(typeof(Win32API.SoundType), cmds[0], true);
              }
              catch
              {
                  FMessageBox.Show("SET_SOUND_PROFILE: Invalid Property");
                  break;
              }
              #endregion

              SoundProfile.SetProfile(st);
              break;
          #endregion
          #region GET_SOUND_PROFILE
          case "GET_SOUND_PROFILE":
              // this arguments will be the var vame
              int mode = (int)Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\ControlPanel\\Notifications\\ShellOverrides", "Mode", 0);

              // after many try and errors I noticed it will return one of the follwing modes
              // 0 (ON)
              // 1 (Vibrate)
              // 2 (Mute)
              // any other is Off
              switch (mode)
              {
                  // Mode 2 is reported as "None", and values other than 0, 1 and 2 as "Off". A
                  // missing Mode value reads as the default 0, which gives "On".
                  case 0:
                      _Container.SetVariable(arguments, "On");
                      break;
                  case 1:
                      _Container.SetVariable(arguments, "Vibrate");
                      break;
                  case 2:
                      _Container.SetVariable(arguments, "None");
                      break;
                  default:
                      _Container.SetVariable(arguments, "Off");
                      break;
              }
              break;

              #endregion
          #region GET_SYS_VALUE
          case "GET_SYS_VALUE":

              #region extract arguments

              cmds = arguments.Split(new char[] { ',' });

              #endregion

              #region extract sysproperty
              SystemProperty prop;
              try
              {
                  // The expected form is "property,variable", where property names a
                  // SystemProperty case-insensitively. An unknown name shows a message and sets
                  // nothing.
                  prop = (SystemProperty)Enum.Parse(typeof(SystemProperty), cmds[0], true);
              }
              catch
              {
                  FMessageBox.Show("GET_SYS_VALUE: Invalid Property");
                  break;
              }
              #endregion

              #region read prop
              // A null reading is stored as an empty string. Other values are stored as their
              // ToString text.
              object obj = SystemState.GetValue(prop);
              if (obj == null)
                  obj = "";
              _Container.SetVariable(cmds[1], obj.ToString());
              #endregion


              break;
          #endregion
          #region STATUS_EVENT_SUSCRIBE
          case "STATUS_EVENT_SUSCRIBE":
              // arguments is the bare property name. Later changes reach the container from
              // state_Changed as the property name plus "Changed".
              Suscribe(arguments);
              break;
          #endregion
          #region STATUS_EVENT_UNSUSCRIBE 
          case "STATUS_EVENT_UNSUSCRIBE":
              UnSuscribe(arguments);
              break;
          #endregion
          #region REG_EVENT_SUSCRIBE

          case "REG_EVENT_SUSCRIBE":

              cmds = arguments.Split(new char[] { ',' });

              // cmds[0] is the key to monitor
              // cmds[1] is the value in that key
              // cmds[2] is the variable to return the event mane in case of success or empty in case of failure
              string res = RegSuscribe(cmds[0], cmds[1]);
              // The event name has the form hash plus "Changed", for example "12345Changed". The
              // caller needs it later for REG_EVENT_UNSUSCRIBE.
              if (res != null)
              {
                   _Container.SetVariable(cmds[2],res);
              }
              else
              {
                  _Container.SetVariable(cmds[2], "");
              }

              break;
          #endregion
          #region REG_EVENT_UNSUSCRIBE
          case "REG_EVENT_UNSUSCRIBE":
              // arguments is the event name returned fore the REG_EVENT_SUSCRIBE call.
              // we are not nedding anything else.
              RegUnSuscribe(arguments);
              break;
          #endregion
          #region SET_RADIO_STATUS
          case "SET_RADIO_STATUS":
              // RadioSyncRoot serializes radio reads and changes, and radioMan comes from
              // Initialize. The device is chosen by the first character of cmds[0],
              // case-sensitively, so "WiFi" selects WiFi and "wifi" is rejected. For an invalid
              // character, return leaves DoCommand entirely and releases the lock.
              lock (RadioSyncRoot)
              {
                  // extract arguments
                  cmds = arguments.Split(new char[] { ',' });

                  RadioDevice rd = null;
                  switch (cmds[0][0])
                  {
                      case 'P':
                          rd = radioMan.PhoneDevice;
                          break;
                      case 'B':
                          rd = radioMan.BluetoothDevice;
                          break;
                      case 'W':
                          rd = radioMan.WiFiDevice;
                          break;
                      default:
                          FMessageBox.Show("SET_RADIO_STATUS: Invalid radio param");
                          return;
                  }

                  // For "on" (in any case), WiFi is first powered to D0 through WiFiToggle, and
                  // then the radio is enabled if it isn't already. For any other word, the radio
                  // is disabled first, and WiFi that still does not report Disabled is then
                  // powered down to D4.
                  if (cmds[1].ToLower() == "on")
                  {
                      if (cmds[0][0] == 'W' && rd.Status != Status.Enabled)
                      {
                          radioMan.WiFiToggle(rd.DeviceName, (BelteNo.Win32API.CEDEVICE_POWER_STATE)(BelteNo.Win32API.DevicesPowerState.D0));

                      }

                      if (rd.Status != Status.Enabled)
                          rd.ChangeState(true);

                  }
                  else
                  {
                      if (rd.Status != Status.Disabled)
                          rd.ChangeState(false);
                      if (cmds[0][0] == 'W' && rd.Status != Status.Disabled)
                      {
                          radioMan.WiFiToggle(rd.DeviceName, (BelteNo.Win32API.CEDEVICE_POWER_STATE)(BelteNo.Win32API.DevicesPowerState.D4));

                      }

                  }

                  // The device object is disposed at the end of each command.
                  rd.Dispose();
                  rd = null;
              }
              break;
          #endregion
          #region GET_RADIO_STATUS
          case "GET_RADIO_STATUS":
              lock (RadioSyncRoot)
              {
                  // extract arguments
                  cmds = arguments.Split(new char[] { ',' });

                  RadioDevice rd = null;
                  switch (cmds[0][0])
                  {
                      case 'P':
                          rd = radioMan.PhoneDevice;
                          break;
                      case 'B':
                          rd = radioMan.BluetoothDevice;
                          break;
                      case 'W':
                          rd = radioMan.WiFiDevice;
                          break;
                      default:
                          FMessageBox.Show("GET_RADIO_STATUS: Invalid radio param");
                          return;
                  }

                  // The expected form is "radio,variable". The variable gets "on" only for
                  // Enabled; any other status reads "off".
                  _Container.SetVariable(cmds[1], rd.Status == Status.Enabled ? "on" : "off");
                  rd.Dispose();
                  rd = null;
              }
              break;
          #endregion
          #region SELECT_EXISTING_CONTACT
          case "SELECT_EXISTING_CONTACT":
              ContactSelector cont = new ContactSelector();
              cont.ShowDialog();
              if (cont.SelectedOID != null)
              {


                  // A chosen contact gives "Name|OID" followed by a NUL character. Closing without
                  // a choice gives an empty string.
                  _Container.SetVariable(arguments, cont.SelectedName + "|" + cont.SelectedOID + "\0");
              }
              else
              {
                  _Container.SetVariable(arguments, "");
              }
              break;

          #endregion
          #region CONTACT_INFO

          case "CONTACT_INFO":
              #region extract arguments

              // The expected form is "oid,variable". r stays empty when no contact matches.
              // Otherwise it has the same "mobile|homes|businesses" shape as in CONTACT_IMG,
              // without the status flag.
              cmds = arguments.Split(new char[] { ',' });
              string r = "";

              #endregion

              OutlookSession inst1 = SharedOutlookSession.Reference();
              lock (inst1)
              {

                  ContactCollection cs = inst1.Contacts.Items.Restrict("[Oid]=" + cmds[0]);
                  if (cs.Count > 0)
                  {
                      // c is the local declared in the CONTACT_IMG section, reused here because
                      // switch sections share one scope.
                      c = cs[0];
                      if (c.MobileTelephoneNumber != null)
                          r += c.MobileTelephoneNumber;
                      r += "|";
                      if (c.HomeTelephoneNumber != null)
                          r += c.HomeTelephoneNumber;
                      if (c.Home2TelephoneNumber != null)
                          r += c.Home2TelephoneNumber;
                      r += "|";
                      if (c.BusinessTelephoneNumber != null)
                          r += c.BusinessTelephoneNumber;
                      if (c.Business2TelephoneNumber != null)
                          r += c.Business2TelephoneNumber;
                  }
              }
              SharedOutlookSession.Release();
              _Container.SetVariable(cmds[1], r);
              break;
          #endregion
      }
    }

    /// <summary>
    /// called once to initialize the plugin
    /// </summary>
    public void Initialize()
    {
      // here we instantiate the objects to get notifications once everything is working
     
      // radio notifications
      Log.Write("Initialize FECommandProvider");
      // Each monitor must exist before commands use it: radioMan for the radio commands, Outlook
      // for the POOM and Outlook commands.
      radioMan = new RadioDeviceManager();

      // sound profile registry notifications
      rState = new BelteNo.RegistryMonitor(BelteNo.RegistryRoot.HKEY_CURRENT_USER, @"ControlPanel\Notifications\ShellOverrides", "Mode");
      // rState watches the same ShellOverrides Mode value that GET_SOUND_PROFILE reads, and
      // reports each change as SoundProfileChanged.
      rState.Changed += new BelteNo.RegistryChangedEvent(rState_Changed);

      Outlook = new OutlookNotifier();
      // Folder changes are forwarded as container events by Outlook_FolderChanged.
      Outlook.FolderChanged += new OutlookFolderChangedEventHandler(Outlook_FolderChanged);

      Log.Write("Initialize FECommandProvider Finished");
    }

    // true when path starts with folder and does not climb out of it through ".." segments
    private static bool IsInsideFolder(string path, string folder)
    {
      // The path must begin with the folder text.
      if (path.IndexOf(folder) != 0)
        return false;
      string rest = path.Substring(folder.Length);
      // The prefix must end at a separator. With folder \App, the path \Application\x leaves rest
      // "lication\x" and is refused, while \App\x leaves "\x" and goes on to the next check. An
      // empty folder skips this test.
      if (folder.Length > 0 && rest.Length > 0 && !folder.EndsWith("\\") && !folder.EndsWith("/")
          && rest[0] != '\\' && rest[0] != '/')
        return false;
      // Any ".." segment refuses the path, even one padded with spaces. \App\..\y splits into "",
      // "..", "y" and returns false.
      foreach (string part in rest.Split('\\', '/'))
      {
        if (part.Trim() == "..")
          return false;
      }
      return true;
    }

    void Outlook_FolderChanged(object sender, OutlookFolderChangedEventArgs e)
    {
      // The event name is the folder's enum text plus "Changed". The value is the list change
      // type, or empty when no list details came with the notification.
      if (e.Args != null)
        _Container.RaiseEvent(e.Folder.ToString() + "Changed",e.Args.ListChangedType.ToString());
      else _Container.RaiseEvent(e.Folder.ToString() + "Changed", "");
    }

    void rState_Changed(object sender, BelteNo.RegistryChangedEventArgs e)
    {
      // The value passed is the registry value's ToString text.
      _Container.RaiseEvent("SoundProfileChanged", e.Value.ToString());
    }

    #endregion

    #region status events
    /// <summary>
    /// Suscribe and event to the container, the "Changed" suffix is appended to the event name
    /// </summary>
    /// <param name="propertyName">Name of the event to suscribe</param>
    public void Suscribe(string propertyName)
    {
      // convert the name of the property to event
      SystemProperty prop;
      try
      {
        // The name is matched case-insensitively. An unknown name shows a message and adds
        // nothing.
        prop = (SystemProperty)Enum.Parse(typeof(SystemProperty), propertyName, true);
      }
      catch
      {
        FMessageBox.Show("Suscription: Invalid Property");
        return;
      }

      // see if there is a suscribed event for that
      SuscribedEvent ev = null;
      lock (Events)
      {
        // The first subscriber creates one SystemState with StateChangedHandler attached; later
        // subscribers only raise the count. So two subscriptions to one property need two
        // UnSuscribe calls.
        if (!Events.TryGetValue(prop, out ev))
        {
          ev = new SuscribedEvent();
          ev.Suscribers = 0;
          SystemState st = new SystemState(prop, false);
          st.Changed += StateChangedHandler;
          ev.state = st;
          Events.Add(prop, ev);
        }
        ev.Suscribers++;
      }
    }


    /// <summary>
    /// UnSuscribe and event to the container.
    /// Each time this method is called it subtracts one to the eventnamecount inside. When it hits 0 the event is freed.
    /// Becareful with the calls
    /// </summary>
    /// <param name="propertyName">Name of the event to unsuscribe</param>
    public void UnSuscribe(string propertyName)
    {
      // convert the name of the property to event
      SystemProperty prop;
      try
      {
        prop = (SystemProperty)Enum.Parse(typeof(SystemProperty), propertyName, true);
      }
      catch
      {
        FMessageBox.Show("UnSuscribe: Invalid Property: " + propertyName);
        return;
      }

      // see if there is a suscribed event for that
      SuscribedEvent ev = null;
      lock (Events)
      {
        // Unknown or already removed properties are ignored. For example, after two subscribes,
        // the second unsubscribe brings the count to 0, and the entry is disposed and removed.
        if (Events.TryGetValue(prop, out ev))
        {
          ev.Suscribers--;
          if (ev.Suscribers == 0)
          {
            ev.Dispose();
            ev = null; // just for the garbage collector
            // remove if the counter is 0
            Events.Remove(prop);
          }
        }
      }
    }

    // each time a state has changedthis local method raises the container's event
    private void state_Changed(object sender, Microsoft.WindowsMobile.Status.ChangeEventArgs args)
    {
      // The lookup runs under the lock but RaiseEvent runs outside it, so a slow container handler
      // does not hold up subscription changes. A property no longer in Events raises nothing.
      SystemState state = (SystemState)sender;
        SuscribedEvent ev = null;
      bool found =false;
       lock (Events)
       {
           found = Events.TryGetValue(state.Property, out ev);
       }
       if (found)
       {

         // The event name is the property name plus "Changed". The value is the new value's text,
         // or empty for null.
         if (args.NewValue != null)
           _Container.RaiseEvent(state.Property.ToString() + "Changed", args.NewValue.ToString());
         else _Container.RaiseEvent(state.Property.ToString() + "Changed", "");
        }
      
    }

    #endregion

    #region reg_events

    // suscribe a user Registry event, returns the event name to be filled by the container
    public string RegSuscribe(string key, string value)
    {
      // Subscriptions are keyed by the hash of "key->value"; for example, key Software\A with
      // value B hashes "Software\A->B". The returned name is that hash plus "Changed", which is
      // the name reg_state_Changed raises.
      string key1 = key + "->" + value;
      int prop = (key1).GetHashCode();

      // see if there is a suscribed event for that
      SuscribedEvent ev = null;
      lock (RegEvents)
      {
        // This uses the same reference counting as Suscribe. The RegistryState is created and
        // watched only for the first subscriber.
        if (!RegEvents.TryGetValue(prop, out ev))
        {
          ev = new SuscribedEvent();
          ev.Suscribers = 0;
          ev.state = new RegistryState(key, value, false);
          ev.state.Changed += new ChangeEventHandler(reg_state_Changed);
          RegEvents.Add(prop, ev);
        }
        ev.Suscribers++;
      }

      return (prop.ToString() + "Changed");
    }


    /// <summary>
    /// UnSuscribe and event to the container.
    /// Each time this method is called it subtracts one to the eventnamecount inside. When it hits 0 the event is freed.
    /// Becareful with the calls
    /// </summary>
    /// <param name="eventName">Name of the event to unsuscribe</param>
    public void RegUnSuscribe(string eventName)
    {
      // convert the name to a int (hash you know.. this call must be fast!
      int prop = Int32.Parse(eventName.Substring(0, eventName.Length - 7));
      // see if there is a suscribed event for that
      SuscribedEvent ev = null;
      // prop is eventName without its last 7 characters (the length of "Changed"), parsed back to
      // an int, so "-42Changed" gives -42. A name not in that form throws from Int32.Parse.
      lock (RegEvents)
      {
        // The count drops by one for each call. At 0 the state is disposed and the entry removed.
        if (RegEvents.TryGetValue(prop, out ev))
        {
          ev.Suscribers--;
          if (ev.Suscribers == 0)
          {
            ev.Dispose();
            ev = null; // just for the garbage collector
            // remove if the counter is 0
            RegEvents.Remove(prop);
          }
        }
      }
    }

    // each time a state has changedthis local method raises the container's event
    private void reg_state_Changed(object sender, Microsoft.WindowsMobile.Status.ChangeEventArgs args)
    {
      RegistryState state = (RegistryState)sender;
      // The hash is rebuilt from the state's Key and ValueName. When these equal the strings given
      // to RegSuscribe, it finds the same entry and raises the same event name.
      int prop = (state.Key + "->" + state.ValueName).GetHashCode();

      SuscribedEvent ev = null;
      bool found = false;
      lock (RegEvents)
      {
         found = RegEvents.TryGetValue(prop, out ev);
      }
      if (found)
      {
        // A null new value is raised as an empty string.
        if (args.NewValue == null)
        {
          _Container.RaiseEvent(prop.ToString() + "Changed", "");
          return;
        }

        _Container.RaiseEvent(prop.ToString() + "Changed", args.NewValue.ToString());
      }

    }
    #endregion
  }
}
