using System;
using System.Text;
using System.Runtime.InteropServices;

namespace ZenroLix
{ 
    /// <summary>
    /// This class gives static access to the INI configurations files. 
    /// The difference between IniUtils and IniParser is that IniUtils has a main purpose of permiting easy storage 
    /// and retreival without manupulating strings. 
    /// 
    /// Another point is that the C# code is making use of kernel32 dll instead of reinventing the wheel.
    /// </summary>
	public class IniUtils 
    {
        #region DLL Imports
        /// <summary>
        /// This is the method that allows the WritePrivateProfileString to be accessed from C# code
        /// </summary>
        /// <param name="section">Section to write to</param>
        /// <param name="key">Key name to write</param>
        /// <param name="propertyValue">Value of the key</param>
        /// <param name="filePath">The absolute or relative path to the INI file</param>
        /// <returns>True  or False</returns>
         [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(
			string section, 
			string key, 
			string propertyValue, 
			string filePath
			);
		
		[DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
		private static extern int GetPrivateProfileString(
			string section, 
			string key, 
			string def, 
			StringBuilder retVal, 
			int size, 
			string filePath
			);
		
		[DllImport("kernel32", EntryPoint = "GetPrivateProfileSectionNames")]
		private static extern int GetPrivateProfileSectionNames(
			IntPtr sections, 
			int size, 
			string path
			);
		#endregion

        #region Constants
        /// <summary>
        /// Read buffer size in characters. Longer values come back cut to one character less than
        /// this.
        /// </summary>
        private const Int32 INI_DEFAULT_BUFFER_SIZE = 16384;
        #endregion


        public string path;
        /// <summary>
        /// Initializes a new instance of the <see cref="IniUtils"/> class.
        /// </summary>
        /// <param name="path">The absolute or relative path to the INI file</param>
		public IniUtils (string path) 
		{
			this.path = path;
		}

        #region member methods
        /// <summary>
        /// Writes a given value to the INI file given a section and a key wether or not the property exist
        /// </summary>
        /// <param name="section">Section to write to</param>
        /// <param name="key">The property to look for</param>
        /// <param name="propertyValue">Value to look for</param>
        /// <returns>True if succesful or False if error</returns>
		public bool WriteValue(string section, string key, string propertyValue)
		{
			return WriteValue( section, key, propertyValue, this.path);
		}

        /// <summary>
        /// Writes a given value to the INI file given a section and a key wether or not the property exist
        /// </summary>
        /// <param name="section">Section to write to</param>
        /// <param name="key">The property to look for</param>
        /// <param name="propertyValue">Value to look for</param>
        /// <param name="iniFile">The INI file</param>
        /// <returns>True if succesful or False if error</returns>
		public static bool WriteValue(string section, string key, string propertyValue, string iniFile)
		{
            // Per the Windows API, a null key removes the whole section and a null value removes
            // the key. Returns false when the write fails.
            return WritePrivateProfileString(section, key, propertyValue, iniFile);
		}

        /// <summary>
        /// Reads a value from an INI file given a section and a key wether or not the property exist
        /// </summary>
        /// <param name="section">Section to read</param>
        /// <param name="key">The property to look for</param>
        /// <returns>The key's value from the INI file</returns>
		public string ReadValue(string section, string key)
		{
			return ReadValue( section, key, this.path);
		}

        /// <summary>
        /// Reads a value from an INI file given a section and a key wether or not the property exist
        /// </summary>
        /// <param name="section">Section to read</param>
        /// <param name="key">The property to look for</param>
        /// <param name="iniFile">The INI file</param>
        /// <returns>The key's value from the INI file</returns>
		public static string ReadValue(string section, string key, string iniFile)
		{ 
			// Get Values 
			StringBuilder sbReturn = new StringBuilder(INI_DEFAULT_BUFFER_SIZE); 
			// The "" default makes a missing file, section or key read as an empty string, the
			// same as an empty value.
			GetPrivateProfileString(section, key, "", sbReturn, INI_DEFAULT_BUFFER_SIZE, iniFile); 
			return sbReturn.ToString(); 
		}

        /// <summary>
        /// Returns all of the section headers of the INI file
        /// </summary>
        /// <returns>An array of strings</returns>
		public string[] GetSectionNames()
		{
			return GetSectionNames(this.path);
		}
        /// <summary>
        /// Returns all of the section headers as a single string into an array of string
        /// </summary>
        /// <param name="iniFile">The INI file</param>
        /// <returns>An array of strings</returns>
		public static string[] GetSectionNames(string iniFile)
		{
			uint MAX_BUFFER = 32767; // 32KB
			// Must be freed on every return path; both paths below do so.
			IntPtr pReturnedString = Marshal.AllocCoTaskMem((int)MAX_BUFFER);
			// Only INI_DEFAULT_BUFFER_SIZE characters of the allocation are offered to the call,
			// so all names must fit in that.
			int bytesReturned = GetPrivateProfileSectionNames(pReturnedString, INI_DEFAULT_BUFFER_SIZE, iniFile); 
			// Zero means no sections or no readable file, and the caller gets null rather than an
			// empty array.
			if (bytesReturned == 0)
			{
				Marshal.FreeCoTaskMem(pReturnedString);
				return null;
			}
			// The result is ANSI text: names separated by '\0' with one more '\0' at the end. The
			// count excludes only that final terminator.
			string local = Marshal.PtrToStringAnsi(pReturnedString, bytesReturned);
			Marshal.FreeCoTaskMem(pReturnedString);
			// Dropping the last separator before splitting avoids an empty trailing name: "a\0b\0"
			// gives "a" and "b".
			return local.Substring(0, local.Length - 1).Split(new char[1]{'\0'});
		}
        #endregion
    }
} 
