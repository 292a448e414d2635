using System;
using Microsoft.Win32;

namespace ZenroLix
{
	/// <summary>
	/// Reads values from the registry of another machine
	/// </summary>
	public class RegistryUtils
	{
		/// <summary>
		/// Reads a string value from a remote registry
		/// </summary>
		/// <returns>The value, or an empty string when it cannot be read</returns>
		public static string GetRemoteStringValue(string machine, RegistryHive hive, string subKey, string valueName)
		{
			// Any failure, such as an unreachable machine, denied access or a missing subkey
			// (OpenSubKey then returns null), is logged and gives "".
			try
			{
				using (RegistryKey baseKey = RegistryKey.OpenRemoteBaseKey(hive, machine))
				using (RegistryKey key = baseKey.OpenSubKey(subKey))
				{
					object value = key.GetValue(valueName);
					// Non-string values come back through ToString, so a DWORD gives its decimal
					// digits.
					return (value == null) ? "" : value.ToString();
				}
			}
			catch (Exception e)
			{
				GalleniaEventLog.LogError(e);
				return "";
			}
		}
	}
}
