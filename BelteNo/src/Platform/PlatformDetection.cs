namespace Platform
{
	#region Using Directives
	#endregion

	/// <summary>
	/// Platform detection class
	/// </summary>
	internal class PlatformDetection
	{
		/// <summary>
		/// Flag indicating whether the device is a SmartPhone or not.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance is a Smart Phone; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsSmartphone()
		{
			// Each call queries the OS again; the comparison is case sensitive.
			return (PInvoke.GetPlatformType() == "SmartPhone");
		}

		/// <summary>
		/// Flag indicating whether the device is a Pocket PC or not.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance is pocket PC; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsPocketPC()
		{
			// Each call queries the OS again; the comparison is case sensitive.
			return (PInvoke.GetPlatformType() == "PocketPC");
		}
	}
}
