using System;
using System.Reflection;
using System.IO;

namespace BelteNo
{


	public class ResourceExtractor
	{

		/// <summary>
		///		Extracts an embedded resource out as a stream
		/// </summary>
		/// <param name="resourceName"></param>
		/// <returns>Null if resource not found</returns>
		public static Stream ExtractResource(string resourceName, Assembly asm)
		{

			// Names match by suffix, so the namespace prefix may be left out, and the first match
			// wins. No match throws instead of returning null.
			foreach (string name in asm.GetManifestResourceNames())
			{
				if (name.EndsWith(resourceName))
				{
					return asm.GetManifestResourceStream(name);
				}
			}
			throw new System.Exception("Resource not found : " + resourceName);
		}
	}
}
