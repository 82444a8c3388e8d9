namespace BelteNo.Plugins.Interfaces {
	/// <summary>
	/// Interface for command providers.
	/// </summary>
	public interface ICommandProvider {
		/// <summary>
		/// Runs one of the names listed in Commands, passing its arguments as a single string.
		/// </summary>
		void DoCommand(string cmd, string arguments);
		ICommandsContainer Container { set; }
		string[] Commands { get; }
		void Initialize();
		void Dispose();
	}
}
