/*
 * Dialog for entering a weather RSS feed URL and picking Celsius or Fahrenheit. The caller sets
 * RssUrl and UseCelcius before showing it; Load copies them into the controls, OK checks the text
 * and writes the edited values back into those fields before closing, and Cancel closes leaving
 * them as they were.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using BelteNo;

namespace FECommandProvider
{
    public class WeatherConfig : Form
    {
        #region Windows Form Designer generated code

        private IContainer components;
        private MainMenu mainMenu1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button BtnSave;
        private System.Windows.Forms.Button BtnCancel;
        private System.Windows.Forms.TextBox TxtUrl;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RadioButton RDC;
        private System.Windows.Forms.RadioButton RDF;
        private System.Windows.Forms.Label label3;
        public string AppPath;
        /// <summary>
        /// Read by Load to set the Celsius button and overwritten by OK; when it is false the
        /// designer's default leaves Fahrenheit checked.
        /// </summary>
        public bool UseCelcius;
        
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.mainMenu1 = new System.Windows.Forms.MainMenu();
            this.label1 = new System.Windows.Forms.Label();
            this.BtnSave = new System.Windows.Forms.Button();
            this.BtnCancel = new System.Windows.Forms.Button();
            this.TxtUrl = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.RDC = new System.Windows.Forms.RadioButton();
            this.RDF = new System.Windows.Forms.RadioButton();
            this.label3 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(12, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 20);
            this.label1.Text = "Weather RSS Url:";
            // 
            // BtnSave
            // 
            this.BtnSave.Location = new System.Drawing.Point(79, 217);
            this.BtnSave.Name = "BtnSave";
            this.BtnSave.Size = new System.Drawing.Size(76, 25);
            this.BtnSave.TabIndex = 8;
            this.BtnSave.Text = "OK";
            this.BtnSave.Click += new System.EventHandler(this.BtnSave_Click);
            // 
            // BtnCancel
            // 
            this.BtnCancel.Location = new System.Drawing.Point(161, 217);
            this.BtnCancel.Name = "BtnCancel";
            this.BtnCancel.Size = new System.Drawing.Size(76, 25);
            this.BtnCancel.TabIndex = 9;
            this.BtnCancel.Text = "Cancel";
            this.BtnCancel.Click += new System.EventHandler(this.BtnCancel_Click);
            // 
            // TxtUrl
            // 
            this.TxtUrl.Location = new System.Drawing.Point(12, 36);
            this.TxtUrl.Name = "TxtUrl";
            this.TxtUrl.Size = new System.Drawing.Size(213, 21);
            this.TxtUrl.TabIndex = 13;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(12, 79);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(213, 38);
            this.label2.Text = "You must get the Weather RSS Feed Url from weather.yahoo.com";
            // 
            // RDC
            // 
            this.RDC.Location = new System.Drawing.Point(12, 139);
            this.RDC.Name = "RDC";
            this.RDC.Size = new System.Drawing.Size(100, 20);
            this.RDC.TabIndex = 15;
            this.RDC.TabStop = false;
            this.RDC.Text = "Celsius";
            // 
            // RDF
            // 
            this.RDF.Checked = true;
            this.RDF.Location = new System.Drawing.Point(12, 165);
            this.RDF.Name = "RDF";
            this.RDF.Size = new System.Drawing.Size(100, 20);
            this.RDF.TabIndex = 18;
            this.RDF.Text = "Farenheit";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(12, 117);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(100, 20);
            this.label3.Text = "Units:";
            // 
            // WeatherConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.RDF);
            this.Controls.Add(this.RDC);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.TxtUrl);
            this.Controls.Add(this.BtnCancel);
            this.Controls.Add(this.BtnSave);
            this.Controls.Add(this.label1);
            this.Menu = this.mainMenu1;
            this.Name = "WeatherConfig";
            this.Text = "Weather Configuration";
            this.Load += new System.EventHandler(this.WeatherConfig_Load);
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Input and output of the dialog: shown in the text box on Load and replaced by the
        /// possibly prefixed text on OK.
        /// </summary>
        public string RssUrl = "";
        public WeatherConfig()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The text box and the units are filled from RssUrl and UseCelcius on Load, so they have
        /// to be assigned before the form is shown.
        /// </summary>
        private void WeatherConfig_Load(object sender, EventArgs e)
        {
            TxtUrl.Text = RssUrl;
            RDC.Checked = UseCelcius;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // A blank or whitespace-only entry shows a message and keeps the form open with
            // nothing saved.
            if (TxtUrl.Text.Trim() == "")
            {
                FMessageBox.Show("You must enter a valid RSS Url");
                return;
            }
            if(!TxtUrl.Text.ToLower().StartsWith("http:") && !TxtUrl.Text.ToLower().StartsWith("https:"))
            {
                TxtUrl.Text = "http://" + TxtUrl.Text;
            }

            RssUrl = TxtUrl.Text;
            // Units come from the Celsius button alone, which Load set from UseCelcius.
            UseCelcius = RDC.Checked;

            this.Close();
        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            // Closing without saving leaves RssUrl and UseCelcius as the caller set them.
            this.Close();
        }
    }
}
