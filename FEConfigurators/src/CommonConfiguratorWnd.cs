/*
 * Builds a settings list for installed widgets from configurators\simple_config.xml and writes
 * each change straight back to that setting's file. On load, each Widget element whose UniqueID
 * matches an installed widget adds a name row, then one row per Boolean, Number or String Config
 * child, filled from the stored value or a DefaultValue. Each setting row carries a SimpleConfig
 * giving the file and key it saves to. Checkbox rows save as soon as they are toggled. Text rows
 * are edited inline in the shared TextBox, and the edit is saved when the selection changes or the
 * window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using System.Xml;
using BelteNo;
using BelteNo.Config;


namespace FEConfigurators
{
	/// <summary>
	/// Summary description for CommonConfiguratorWnd.
	/// </summary>
	public class CommonConfiguratorWnd : System.Windows.Forms.Form
	{
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private MainMenu mainMenu1;
        private MenuItem menuItem2;
        private BelteNo.KListControl WList;
        /// <summary>
        /// Single editor shared by every text row; it starts hidden and off-screen until BeginEdit
        /// uses it.
        /// </summary>
        private TextBox TxtEdit;
        /// <summary>
        /// True from the moment a text row starts editing until its value is saved, so the
        /// selection-change and Close handlers know a pending edit exists.
        /// </summary>
        private bool TextEditing;
		public CommonConfiguratorWnd()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.WList = new BelteNo.KListControl();
            this.TxtEdit = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(this.menuItem2);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "Close";
            this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
            // 
            // WList
            // 
            this.WList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WList.Location = new System.Drawing.Point(0, 0);
            this.WList.Name = "WList";
            this.WList.Size = new System.Drawing.Size(240, 268);
            this.WList.TabIndex = 0;
            this.WList.SelectedItemChanged += new System.EventHandler(this.WList_SelectedItemChanged);
            this.WList.SelectedItemClicked += new System.EventHandler(this.WList_SelectedItemClicked);
            // 
            // TxtEdit
            // 
            this.TxtEdit.Font = new System.Drawing.Font("Tahoma", 11F, System.Drawing.FontStyle.Regular);
            this.TxtEdit.Location = new System.Drawing.Point(-135, 201);
            this.TxtEdit.Name = "TxtEdit";
            this.TxtEdit.Size = new System.Drawing.Size(91, 24);
            this.TxtEdit.TabIndex = 1;
            this.TxtEdit.Visible = false;
            // 
            // CommonConfiguratorWnd
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.TxtEdit);
            this.Controls.Add(this.WList);
            this.Menu = this.mainMenu1;
            this.Name = "CommonConfiguratorWnd";
            this.Text = "Shortcut Widget Config";
            this.Load += new System.EventHandler(this.CommonConfiguratorWnd_Load);
            this.ResumeLayout(false);

        }

		void menuItem2_Click(object sender, System.EventArgs e)
		{
            // Saves an unfinished inline edit before closing; otherwise the typed value would be
            // lost.
            if (this.TextEditing)
            {
                this.TextEditing = false;
                ConfigProvider.SaveConfig(ConfigProvider.AppPath + ((SimpleConfig)this.WList.SelectedItem.Value).FileName, ((SimpleConfig)this.WList.SelectedItem.Value).Key, ((BelteNo.TxtKListItem)this.WList.SelectedItem).TextValue);
            }
            this.Close();
		}

        private void CommonConfiguratorWnd_Load(object sender, System.EventArgs e)
        {
            WList.Layout = KListControl.KListLayout.Float;
            Dictionary<string, WInfo> widgets = WidgetInstaller.GetWidgets();

            XmlTextReader config = null;
            KListControl.IKListItem potentialItem = null;
            try
            {
                // The path is built from ConfigProvider.AppPath, so AppPath must be set before the
                // window loads.
                config = new XmlTextReader(ConfigProvider.AppPath + @"\configurators\simple_config.xml");
                while (config.Read() && !config.EOF)
                {
                    if (config.Name == "Widget" && config.NodeType == XmlNodeType.Element)
                    {
                        // UniqueID is looked up in the installed-widget dictionary; a Widget with
                        // no installed match is skipped, and its Config children are passed over
                        // because the outer loop only acts on Widget elements.
                        config.MoveToAttribute("UniqueID");
                        WInfo widget = null;
                        if (widgets.ContainsKey(config.Value))
                            widget = widgets[config.Value];
                        if (widget != null)
                        {
                            // Adds a row with the widget's friendly name and "-" as its value,
                            // ahead of that widget's setting rows.
                            this.WList.AddItem(widget.FriendlyName, "-");

                            // Reads only up to this Widget's end tag, so each Config row is placed
                            // under the widget that encloses it.
                            while (config.Read() && !config.EOF && !(config.Name == "Widget" && config.NodeType == XmlNodeType.EndElement))
                            {
                                if (config.Name == "Config" && config.NodeType == XmlNodeType.Element)
                                {
                                    SimpleConfig sc = new SimpleConfig();

                                    // MoveToAttribute repositions the reader, so each attribute's
                                    // value is copied to a local before the next move.
                                    config.MoveToAttribute("Text");
                                    string text = config.Value;

                                    config.MoveToAttribute("FileName");
                                    sc.FileName = config.Value;

                                    config.MoveToAttribute("Key");
                                    sc.Key = config.Value;

                                    config.MoveToAttribute("Type");
                                    // The stored value is read before the Type is used, so each
                                    // case below only has to fill in a default when it is blank.
                                    string value = BelteNo.Config.ConfigProvider.GetConfig(BelteNo.Config.ConfigProvider.AppPath + sc.FileName, sc.Key);
                                    switch (config.Value)
                                    {
                                        case "Boolean":
                                            BelteNo.CheckedKListItem checkedItem = new BelteNo.CheckedKListItem(this.WList, null, null, null, null);
                                            // An empty stored value falls back to DefaultValue
                                            // when present; for example, stored "" with
                                            // DefaultValue="True" becomes "true" after ToLower and
                                            // checks the box.
                                            if (value == "")
                                            {
                                                if (config.MoveToAttribute("DefaultValue"))
                                                    value = config.Value;
                                            }
                                            checkedItem.Checked = (value.ToLower() == "true");

                                            potentialItem = checkedItem;
                                            break;

                                        case "Number":
                                            BelteNo.TxtKListItem numberItem = new BelteNo.TxtKListItem(this.WList, null, null, TxtEdit);
                                            if (value == "")
                                            {
                                                if (config.MoveToAttribute("DefaultValue"))
                                                    value = config.Value;
                                            }
                                            // int.Parse throws on a non-numeric TextWidth, which
                                            // ends loading through the catch below and leaves only
                                            // the rows added so far.
                                            if (config.MoveToAttribute("TextWidth"))
                                                numberItem.TextWidth = int.Parse(config.Value);

                                            numberItem.TextValue = value;
                                            potentialItem = numberItem;
                                            break;

                                        case "String":
                                            BelteNo.TxtKListItem stringItem = new BelteNo.TxtKListItem(this.WList, null, null, TxtEdit);
                                            if (value == "")
                                            {
                                                if (config.MoveToAttribute("DefaultValue"))
                                                    value = config.Value;
                                            }
                                            if (config.MoveToAttribute("TextWidth"))
                                                stringItem.TextWidth = int.Parse(config.Value);

                                            stringItem.TextValue = value;
                                            potentialItem = stringItem;
                                            break;
                                        default:
                                            // An unknown type gets no row.
                                            continue;
                                    }
                                    this.WList.AddItem(text, sc, potentialItem);
                                    // The SimpleConfig is stored on the item so the save handlers
                                    // can cast Value back to it to find the file and key.
                                    potentialItem.Value = sc;
                                }
                            }
                        }
                    }
                }
			}
            catch (Exception ex)
            {
                // Any read or parse error is reported, and the list keeps whatever rows were
                // already added.
                FMessageBox.Show("Error reading simple_config.xml.xml Error:" + ex.Message);
            }
            finally
            {
                // Closes the reader on both success and failure, releasing the XML file.
                if (config != null)
                    config.Close();
            }
        }

        private void WList_SelectedItemChanged(object sender, EventArgs e)
        {
            if (this.TextEditing)
            {
                this.TextEditing = false;
                // EndEdit returns the item that was being edited, so its own file and key are used
                // rather than those of the newly selected row.
                BelteNo.TxtKListItem item = BelteNo.TxtKListItem.EndEdit();
                ConfigProvider.SaveConfig(ConfigProvider.AppPath + ((SimpleConfig)item.Value).FileName, ((SimpleConfig)item.Value).Key, item.TextValue);
            }
        }

        private void WList_SelectedItemClicked(object sender, EventArgs e)
        {
            if (this.WList.SelectedItem != null)
            {
                // A text row opens the shared TextBox for editing and scrolls to the top; nothing
                // is saved until the edit ends.
                if (this.WList.SelectedItem is BelteNo.TxtKListItem)
                {
                    ((BelteNo.TxtKListItem)this.WList.SelectedItem).BeginEdit();
                    this.TextEditing = true;
                    this.WList.ItemToTop();
                }
                else if (this.WList.SelectedItem is BelteNo.CheckedKListItem)
                {
                    ((BelteNo.CheckedKListItem)this.WList.SelectedItem).Checked = !((BelteNo.CheckedKListItem)this.WList.SelectedItem).Checked;
                    // Writes "true" or "false" in lower case, which matches the comparison used
                    // when the list loads.
                    ConfigProvider.SaveConfig(ConfigProvider.AppPath + ((SimpleConfig)this.WList.SelectedItem.Value).FileName, ((SimpleConfig)this.WList.SelectedItem.Value).Key, ((BelteNo.CheckedKListItem)this.WList.SelectedItem).Checked.ToString().ToLower());
                }
            }
        }
	}

    /// <summary>
    /// Identifies where one setting is stored: a file name relative to ConfigProvider.AppPath and
    /// the key inside it.
    /// </summary>
    public class SimpleConfig
    {
        public string FileName;
        public string Key;
    }
}
