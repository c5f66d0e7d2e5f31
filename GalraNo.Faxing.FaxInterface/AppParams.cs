/*
 * Captures, once per process, the folder and file version of the assembly holding this code and
 * serves them through static properties. Initialize must run before any property is read, since
 * each property dereferences the single shared instance.
 */
using System.Reflection;
using System.IO;
using System.Diagnostics;

using GalraNo.Core;

namespace GalraNo.Faxing.FaxInterface
{
	public class AppParams
	{
		private static AppParams	m_params;

		private string		m_appDir;
		private FileVersionInfo	m_buildInfo;

		/// <summary>
		/// Repeat calls are ignored, so the values always come from the first call.
		/// </summary>
		public static void Initialize()
		{
			if (m_params == null)
			{
				m_params = new AppParams();
			}
		}

		private AppParams()
		{
			string	location = Assembly.GetExecutingAssembly().Location;
			// The trailing separator lets callers append a file name directly, as AppDir +
			// AppConfigName does.
			m_appDir = new FileInfo(location).DirectoryName + Path.DirectorySeparatorChar;
			m_buildInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
		}

		public static string AppDir
		{
			get
			{
				return m_params.m_appDir;
			}
		}

		public static FileVersionInfo BuildInfo
		{
			get
			{
				return m_params.m_buildInfo;
			}
		}

		public static string AppVer
		{
			get
			{
				return m_params.m_buildInfo.FileVersion;
			}
		}
	}
}
