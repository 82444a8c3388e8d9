/*
 * Modal prompt for one line of text: ShowInput sets the label, shows the dialog and returns what
 * Ok stored. Cancel stores nothing, so on a fresh form it returns an empty string.
 */
using System;
using System.Windows.Forms;

namespace BelteNo
{
	public partial class TextInput : Form
	{
		private string _Text = "";
		public TextInput()
		{
			InitializeComponent();
		}

		private void MnuOk_Click(object sender, EventArgs e)
		{
			_Text = TxtInput.Text;
			this.Close();
		}

		private void MnuCancel_Click(object sender, EventArgs e)
		{
			this.Close();
		}

		public string ShowInput(string title)
		{
			if (title != null)
			{
				LblTitle.Text = title;
			}
			this.ShowDialog();
			return _Text;
		}
	}
}
