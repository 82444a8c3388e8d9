/*
 * Declares what a command provider can call on its container: drop, close and locate widgets by
 * unique ID, read and write the registry, raise named events, set variables, and subscribe to
 * widget drop, move and close events.
 */
using Microsoft.Win32;

namespace BelteNo.Plugins.Interfaces {
	public delegate void WidgetEventHandler(object sender, WidgetEventArgs e);
	/// <summary>
	/// Interface for the command-container.
	/// </summary>
	public interface ICommandsContainer {
		void SetWaiting(bool waiting);
		int CurrentLayoutSet {get;}
		void RaiseEvent(string name, string param);
		void DropWidget(string uniqueID, float x, float y);
		void DropWidget(string uniqueID, float x, float y, int frame);
		void CloseWidget(string uniqueID);
		void SetRegistryValue(RegistryKey k, string name, string value);
		RegistryKey GetRegistryKey(string path, bool writable);

		string AppPath {get;}
		bool IsOpen(string uniqueID);
		void SetVariable(string varName, string value);
		event WidgetEventHandler WidgetDropped;
		event WidgetEventHandler WidgetMoved;
		event WidgetEventHandler WidgetClosed;

		/// <summary>
		/// The bool result reports success, and the position comes back through x and y.
		/// </summary>
		bool CurrentCoords(string uniqueID, out float x, out float y);
	}
}
