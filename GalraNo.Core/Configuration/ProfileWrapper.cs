/*
 * Reads and writes keys of INI files through the Win32 profile functions. A read fills a fixed
 * 4096-character buffer and returns its text, or the default when the key is absent. A write
 * reports the API's success as a bool.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace GalraNo.Core.Configuration
{
	/// <summary>
	/// Thin wrapper over kernel32's INI profile functions.
	/// </summary>
	public static class ProfileWrapper
	{
		private const int BUFFER_SIZE = 4096;

		/// <summary>
		/// CharSet.Ansi marshals every string in the system ANSI code page, so characters outside
		/// it do not round-trip.
		/// </summary>
		[DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
			StringBuilder lpReturnedString, int nSize, string lpFileName);

		[DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
		private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

		public static string GetPrivateProfileString(string section, string key, string defaultValue, string fileName)
		{
			// The API truncates a longer value to fit the buffer, less one character for its
			// terminating null.
			StringBuilder buffer = new StringBuilder(BUFFER_SIZE);
			GetPrivateProfileString(section, key, defaultValue, buffer, buffer.Capacity, fileName);
			return buffer.ToString();
		}

		public static bool WritePrivateProfileStringAPI(string section, string key, string value, string fileName)
		{
			return WritePrivateProfileString(section, key, value, fileName) != 0;
		}
	}
}
