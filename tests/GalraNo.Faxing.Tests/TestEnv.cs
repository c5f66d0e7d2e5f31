/*
 * Builds the shared test environment. It holds a per-process temporary root, an SMTP listener, and
 * a settings file generated from a dictionary of defaults. Initialize writes that file and the
 * account folder, then loads server settings and the fax status store once. MakeInstall gives a
 * separate program a copied output folder with its own settings. FreePort and WaitFor help tests
 * that drive such programs over sockets and files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using GalraNo.Faxing.FaxInterface;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalraNo.Faxing.Tests
{
	/// <summary>
	/// The settings, folders and processes the tests share. The library keeps its settings in
	/// process-wide singletons, so the tests of this process share one settings file in the test
	/// output folder; programs run by the tests get an installation folder of their own.
	/// </summary>
	public static class TestEnv
	{
		public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
		/// <summary>
		/// The process id in the folder name keeps two concurrent test runs from sharing files.
		/// </summary>
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "galrano-tests-" + Process.GetCurrentProcess().Id) + "/";
		public const string RightFaxUser = "faxuser";
		public const string RightFaxPassword = "secret";
		private static bool s_initialized;

		/// <summary>
		/// Created when the class is first used, so its port is known before Settings writes
		/// SmtpPort.
		/// </summary>
		public static readonly SmtpListener Smtp = new SmtpListener();

		/// <summary>The settings every test starts from; each key names one setting.</summary>
		public static Dictionary<string, string> Settings(string dataFolder, string serverName)
		{
			// RemotingPort and FaxMachineBasePort each get a port that is free at the time of the
			// call. Account names and passwords go in encrypted with CryptoUtil.EncryptAccount.
			return new Dictionary<string, string>
			{
				{ "EmulationMode", "false" }, { "SimMail", "false" },
				{ "RemotingPort", FreePort().ToString() }, { "ServiceType", "RightFax" }, { "FaxStatusUpdating", "15" },
				{ "MaxRetries", "2" }, { "RetryDelay", "1" }, { "FaxMachineBasePort", FreePort().ToString() },
				{ "FaxMachinePool", "1" }, { "NotifyFailureOnly", "False" }, { "SmtpServer", "localhost" },
				{ "SmtpPort", Smtp.Port.ToString() }, { "AdminEmail", "fax_admin@localhost" }, { "LoggingLevel", "Everything" },
				{ "LogFileMaxSize", "500" }, { "FaxFromPhoneNumber", "15555551212" }, { "FromTelephoneNumber", "15555551213" },
				{ "UseGalraNoCoverPage", "False" }, { "ProcessEMRAreaCodeRules", "True" }, { "InboundFaxingEnabled", "False" },
				{ "InboundFaxFolder", "" }, { "AppendPortToInboundFaxFolder", "False" }, { "DataMaintenanceRunTime", "02:00" },
				{ "AgedData", "30" }, { "PurgeLogFilesDays", "0" }, { "PurgeFaxFilesDays", "0" },
				{ "DBHealthCheckInterval", "0" }, { "SchedulingDelay", "1" },
				{ "AppDataFolder", dataFolder }, { "FaxQueueCount", "1" }, { "FaxFolder0", dataFolder + "Queue0/" },
				{ "DataSource0", "EMR" }, { "LoginName0", CryptoUtil.EncryptAccount("emr") },
				{ "Password0", CryptoUtil.EncryptAccount("emrpass") }, { "RightFaxUserId0", "" }, { "RightFaxPassword0", "" },
				{ "CoverPageOverridePracticeOnTop0", "False" },
				{ "ServerName", serverName }, { "NTAuth", "False" }, { "AuthUser", CryptoUtil.EncryptAccount(RightFaxUser) },
				{ "AuthPswd", CryptoUtil.EncryptAccount(RightFaxPassword) }, { "UseSameAuthenticationForAllQueues", "True" }
			};
		}

		/// <summary>
		/// The first element of each array is a section name and the rest are its keys. Every key
		/// not listed here goes into serverCoreSettings.
		/// </summary>
		private static readonly string[][] Sections =
		{
			new[] { "appSettings", "EmulationMode", "SimMail" },
			new[] { "workingFolderSettings", "AppDataFolder", "FaxQueueCount", "FaxFolder0", "DataSource0", "LoginName0", "Password0",
				"RightFaxUserId0", "RightFaxPassword0", "CoverPageOverridePracticeOnTop0" },
			new[] { "rightfaxSettings", "ServerName", "NTAuth", "AuthUser", "AuthPswd", "UseSameAuthenticationForAllQueues" },
		};

		public static void WriteConfig(string dir, Dictionary<string, string> settings)
		{
			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n");
			HashSet<string> placed = new HashSet<string>();
			foreach (string[] section in Sections)
			{
				xml.AppendFormat("  <{0}>\n", section[0]);
				for (int i = 1; i < section.Length; i++)
				{
					// Every listed key must be in the dictionary, or the indexer throws
					// KeyNotFoundException.
					xml.AppendFormat("    <add key=\"{0}\" value=\"{1}\" />\n", section[i], settings[section[i]]);
					placed.Add(section[i]);
				}
				xml.AppendFormat("  </{0}>\n", section[0]);
			}
			xml.Append("  <serverCoreSettings>\n");
			foreach (KeyValuePair<string, string> kv in settings)
			{
				if (!placed.Contains(kv.Key)) xml.AppendFormat("    <add key=\"{0}\" value=\"{1}\" />\n", kv.Key, kv.Value);
			}
			xml.Append("  </serverCoreSettings>\n</configuration>\n");
			File.WriteAllText(Path.Combine(dir, ServerParams.AppConfigName), xml.ToString());
		}

		/// <summary>Loads the shared settings into this process once.</summary>
		public static void Initialize()
		{
			// The flag is set before the work, so every later test constructor returns at once.
			if (s_initialized) return;
			s_initialized = true;
			Directory.CreateDirectory(Root);
			WriteConfig(AppDir, Settings(Root + "data/", "inproc-" + Process.GetCurrentProcess().Id));
			CreateRightFaxServer("inproc-" + Process.GetCurrentProcess().Id, AppDir);
			// Runs after the settings file and account folder exist, so the settings it loads are
			// the ones just written.
			ServerParams.Initialize(false);
			LogFile.Instance().BeginNewLoggingSession();
			// The name must be set before LoadData; FaxDbsFolder comes from the settings just
			// loaded.
			FaxStatusDB.Filename = WorkingFolders.FaxDbsFolder + "FaxStatusDB.xml";
			FaxStatusDB.Instance.LoadData();
		}

		/// <summary>Runs the action with an appSettings value of the shared settings file set.</summary>
		public static void WithAppSetting(string key, string value, Action action)
		{
			AppConfigFile settings = new AppConfigFile(AppDir + ServerParams.AppConfigName, "appSettings");
			string old = settings[key];
			settings[key] = value;
			settings.SaveFile();
			try
			{
				action();
			}
			finally
			{
				// Written back in finally, so a failing action still leaves the shared file's
				// value as it was.
				settings[key] = old;
				settings.SaveFile();
			}
		}

		public static string QueueFolder
		{
			get { return ((FaxQueue)WorkingFolders.FaxQueues[0]).FolderPath; }
		}

		/// <summary>Creates a RightFax stand-in server holding the test account.</summary>
		public static string CreateRightFaxServer(string name, string installDir)
		{
			string folder = Path.Combine(installDir, "RightFaxServers", name);
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "accounts"), RightFaxUser + "=" + RightFaxPassword + "\n");
			return folder;
		}

		/// <summary>A copy of the test output folder with a settings file of its own.</summary>
		public static string MakeInstall(string name, Dictionary<string, string> settings)
		{
			string dir = Root + name + "/";
			Directory.CreateDirectory(dir);
			// Only top-level files are copied, not subfolders.
			foreach (string file in Directory.GetFiles(AppDir))
			{
				File.Copy(file, dir + Path.GetFileName(file), true);
			}
			WriteConfig(dir, settings);
			return dir;
		}

		public static int FreePort()
		{
			// Binds port 0, reads the port the system gave, and releases it. The port is free when
			// returned but not reserved.
			System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			l.Start();
			int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static bool WaitFor(Func<bool> condition, int seconds)
		{
			Stopwatch watch = Stopwatch.StartNew();
			// Polls every 250 ms and counts an IOException as "not yet". For 2 seconds that is
			// about eight tries. After the deadline the condition gets one last try, whose
			// exceptions are not caught.
			while (watch.Elapsed.TotalSeconds < seconds)
			{
				try
				{
					if (condition()) return true;
				}
				catch (IOException)
				{
				}
				Thread.Sleep(250);
			}
			return condition();
		}
	}
}
