/*
 * Links the host's configurator interface to a widget settings window.
 */
using System.Windows.Forms;

using BelteNo.Plugins.Interfaces;

namespace FEConfigurators
{
	/// <summary>
	/// Summary description for CommonConfigurator.
	/// </summary>
	public class CommonConfigurator : IConfigurator 
	{
		/// <summary>
		/// Shows the window modally, then disposes it after the user closes it.
		/// </summary>
		public void Open(string AppPath)
		{
			CommonConfiguratorWnd configuratorWnd = new CommonConfiguratorWnd();
			configuratorWnd.ShowDialog();
			configuratorWnd.Dispose();
		}
        public void Uninstalling(bool updating) { }
    }
}
