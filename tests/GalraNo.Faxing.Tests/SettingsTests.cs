/*
 * Checks that server, working-folder and fax-account settings are written to the shared settings
 * file in their named sections, with credentials encrypted, and that ODBC data sources and the
 * Protus defaults are read back. Each test changes a process-wide setting and saves it. It then
 * reopens one section of the file with Saved and puts the earlier value back, so that later tests
 * see the shared settings.
 */
using System.IO;
using System.Linq;
using GalraNo.Faxing.FaxInterface;
using Microsoft.Win32;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class SettingsTests
	{
		public SettingsTests()
		{
			TestEnv.Initialize();
		}

		/// <summary>
		/// Opens one section of the shared settings file in the test output folder, as the last
		/// SaveFile left it.
		/// </summary>
		private static AppConfigFile Saved(string section)
		{
			return new AppConfigFile(TestEnv.AppDir + ServerParams.AppConfigName, section);
		}

		[Fact]
		public void ServerSettingsAreSavedAndReadBack()
		{
			string adminEmail = ServerParams.AdminEmail;
			ServerParams.AdminEmail = "ops@localhost";
			ServerParams.SchedulingDelay = 5;
			ServerParams.DBHealthCheckInterval = 900;
			ServerParams.SaveFile();
			// The section is opened between the two saves, so the assertions check what this test
			// wrote. The second save restores the admin address for later tests.
			AppConfigFile saved = Saved("serverCoreSettings");
			ServerParams.AdminEmail = adminEmail;
			ServerParams.SaveFile();

			Assert.Equal("ops@localhost", saved["AdminEmail"]);
			// The setters clamp: the scheduling delay to 10..60 s, the health check to 30..300 s.
			Assert.Equal("10", saved["SchedulingDelay"]);
			Assert.Equal("300", saved["DBHealthCheckInterval"]);
		}

		[Fact]
		public void FaxQueuesAreSavedWithEncryptedCredentials()
		{
			FaxQueue original = (FaxQueue)WorkingFolders.FaxQueues[0];
			try
			{
				WorkingFolders.ResetFaxQueues(1);
				FaxQueue queue = new FaxQueue(TestEnv.Root + "other-queue", "OTHER", "user1", "pass1", "rfuser", "rfpass", true);
				WorkingFolders.SetFaxQueue(0, queue);
				WorkingFolders.SaveFile();

				AppConfigFile saved = Saved("workingFolderSettings");
				Assert.Equal("1", saved["FaxQueueCount"]);
				// The saved folder path gains a trailing backslash after the path given to the
				// queue.
				Assert.Equal(TestEnv.Root + "other-queue\\", saved["FaxFolder0"]);
				Assert.Equal("OTHER", saved["DataSource0"]);
				// The stored password differs from the plain one yet decrypts back to it.
				Assert.NotEqual("pass1", saved["Password0"]);
				Assert.Equal("pass1", CryptoUtil.DecryptAccount(saved["Password0"]));
				Assert.Equal("rfuser", CryptoUtil.DecryptAccount(saved["RightFaxUserId0"]));
				Assert.Equal("True", saved["CoverPageOverridePracticeOnTop0"]);
			}
			finally
			{
				// Restores the single original queue even when an assertion fails, because later
				// tests read queue 0 through TestEnv.QueueFolder.
				WorkingFolders.ResetFaxQueues(1);
				WorkingFolders.SetFaxQueue(0, original);
				WorkingFolders.SaveFile();
			}
		}

		[Fact]
		public void RightFaxAccountIsSavedEncrypted()
		{
			RightFaxParams.AuthorizationUserID = "other";
			RightFaxParams.SaveFile();
			string stored = Saved("rightfaxSettings")["AuthUser"];
			RightFaxParams.AuthorizationUserID = TestEnv.RightFaxUser;
			RightFaxParams.SaveFile();

			Assert.NotEqual("other", stored);
			Assert.Equal("other", CryptoUtil.DecryptAccount(stored));
			Assert.Equal(TestEnv.RightFaxUser, CryptoUtil.DecryptAccount(Saved("rightfaxSettings")["AuthUser"]));
		}

		[Fact]
		public void DsnListsAreReadFromTheRegistry()
		{
			// Registers one data source in each hive. Its name under ODBC Data Sources maps to the
			// driver name, and a key of the same name holds its values.
			foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
			{
				using (RegistryKey sources = root.CreateSubKey(@"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources"))
				{
					sources.SetValue(root == Registry.CurrentUser ? "UserEmr" : "SystemEmr", "PostgreSQL Unicode");
				}
				using (RegistryKey dsn = root.CreateSubKey(@"SOFTWARE\ODBC\ODBC.INI\" + (root == Registry.CurrentUser ? "UserEmr" : "SystemEmr")))
				{
					dsn.SetValue("Database", "emr");
					dsn.SetValue("Servername", "localhost");
				}
			}

			// The driver comes from the ODBC Data Sources entry, and a value is found by the index
			// of its name in ValueNames.
			ODBCDSN user = ODBCManager.UserDSNList.Single(d => d.DSNName == "UserEmr");
			Assert.Equal("PostgreSQL Unicode", user.Driver);
			Assert.Equal("emr", user.Values[System.Array.IndexOf(user.ValueNames, "Database")]);
			Assert.Contains(ODBCManager.SystemDSNList, d => d.DSNName == "SystemEmr");
			ODBCDSN single = ODBCManager.GetSystemDSN("SystemEmr");
			Assert.Equal("localhost", single.Values[System.Array.IndexOf(single.ValueNames, "Servername")]);
			Assert.Null(ODBCManager.GetUserDSN("NoSuchDsn"));
			Assert.Null(ODBCManager.OpenComplexSubKey(Registry.CurrentUser, @"SOFTWARE\NoSuchVendor\ODBC.INI", false));
		}

		[Fact]
		public void MissingOnlineFaxSettingsTakeTheirDefaults()
		{
			// The shared settings file holds none of these keys, so each property is expected to
			// take its default.
			ProtusParams.Initialize(false);
			Assert.Equal(0, ProtusParams.UsrId);
			Assert.Equal("", ProtusParams.UsrPwd);
			Assert.StartsWith("https://", ProtusParams.MessagingURL);
			Assert.StartsWith("https://", ProtusParams.ReportingURL);
		}
	}
}
