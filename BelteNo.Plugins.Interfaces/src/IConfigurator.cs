namespace BelteNo.Plugins.Interfaces {
	/// <summary>
	/// Interface for the configurator.
	/// </summary>
	public interface IConfigurator {
		void Open(string AppPath);
		/// <summary>
		/// Called when the add-in is removed; the flag tells an update apart from a full removal.
		/// </summary>
		void Uninstalling(bool updating);
	}
}
