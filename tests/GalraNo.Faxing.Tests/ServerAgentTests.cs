/*
 * Starts the fax service under ServiceRun and works with it from outside. It calls
 * ServerStatusProxy on the configured remoting port, puts a TCP forwarder between the service and
 * the database, and reads the log lines the service writes when it picks a cover page. Tests wait
 * on the service log or on captured mail. A fixed sleep is used only to check that a mail is not
 * sent again.
 */
using System;
using System.IO;
using System.Linq;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	/// <summary>What a running service offers other processes, and what it watches.</summary>
	public class ServerAgentTests
	{
		public ServerAgentTests()
		{
			TestEnv.Initialize();
		}

		[Fact]
		public void RemoteStatusIsServedOverHttp()
		{
			// "Test successful" in the log marks the service as ready before the proxy connects.
			using (ServiceRun run = new ServiceRun("remote", s => s["EmulationMode"] = "true"))
			{
				run.Start();
				Assert.True(run.LogSays("Test successful", 30));
				ServerStatusProxy proxy = new ServerStatusProxy(int.Parse(run.Settings["RemotingPort"]));

				// The proxy reports the database state both as a single word and as a detail text
				// with one line per data source.
				Assert.Equal("connected", proxy.GetDBConnectionStatus());
				Assert.Equal("Fax Queues DB connection status:\nEMR: connected\n", proxy.GetDBConnectionStatusDetails());

				proxy.RecordMachineFailure(4242, "engine did not start");
				Assert.True(run.LogSays("Machine startup failure -- Port:4242  engine did not start", 5));

				Directory.CreateDirectory(run.Dir + "from");
				File.WriteAllText(run.Dir + "from/X1.tif", "x");
				// Files are picked by base name, so X1.tif moves for the name X1. The target
				// folder to/ is not created beforehand.
				proxy.MoveFilesByName(run.Dir + "from/", run.Dir + "to/", "X1");
				Assert.True(File.Exists(run.Dir + "to/X1.tif"));

				// A dropped fax is processed into Sent, which adds its row to FaxStatusDB.xml.
				// DeleteFaxStatusRecord must then remove that row from the file.
				string id = Faxes.Drop(run.Queue, "tif", "5551234567");
				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Sent/" + id + ".fmi"), 60));
				Assert.Contains(id, File.ReadAllText(run.FaxStatusDB));
				proxy.DeleteFaxStatusRecord(id);
				Assert.DoesNotContain(id, File.ReadAllText(run.FaxStatusDB));
			}
		}

		[Fact]
		public void LostDatabaseIsMailedOnceAndReconnected()
		{
			// The forwarder listens on its own port and passes traffic to the database on 5432.
			// Cut drops the link and Open restores it, so the service loses and regains the
			// database while the database server keeps running.
			TcpForwarder database = new TcpForwarder(5432);
			database.Open();
			using (ServiceRun run = new ServiceRun("health", s => { s["EmulationMode"] = "true"; s["DBHealthCheckInterval"] = "2"; }))
			{
				string odbcIni = run.Dir + "odbc.ini";
				// A copy of the ODBC configuration with the port rewritten to the forwarder's is
				// given only to the service, through its environment.
				File.WriteAllText(odbcIni, File.ReadAllText(Environment.GetEnvironmentVariable("ODBCINI")).Replace("5432", database.Port.ToString()));
				run.Environment["ODBCINI"] = odbcIni;
				run.Start();
				Assert.True(run.LogSays("DB Connection EMR Good!", 30));
				// Mails are counted from this point because captured mail lasts across tests.
				int mailsBefore = TestEnv.Smtp.MessagesWith("Subject: Database disconnected").Count;

				database.Cut();
				Assert.True(TestEnv.WaitFor(() => TestEnv.Smtp.MessagesWith("Subject: Database disconnected").Count > mailsBefore, 20));
				Assert.Contains("EMR: not connected", TestEnv.Smtp.MessagesWith("Subject: Database disconnected").Last());
				Assert.True(run.LogSays("DB Connection EMR still down!", 10));
				// Five more seconds at a 2-second check interval means several more failed checks,
				// yet exactly one new mail is expected: the outage is mailed once while it lasts.
				System.Threading.Thread.Sleep(5000);
				Assert.Equal(mailsBefore + 1, TestEnv.Smtp.MessagesWith("Subject: Database disconnected").Count);

				database.Open();
				Assert.True(run.LogSays("DB Connection EMR re-established!", 20));
			}
		}

		[Fact]
		public void CoverPageOverrideOfTheLocationOrThePractice()
		{
			Guid overridden = Guid.NewGuid(), plain = Guid.NewGuid();
			// Practice 0777 is recreated on each run, and both locations get fresh ids.
			Emr.Execute("DELETE FROM practice WHERE practice_id = '0777'");
			Emr.Execute("INSERT INTO practice (practice_id, practice_name, delete_ind) VALUES ('0777', 'Override Clinic', 'N')");
			Emr.Execute("INSERT INTO location_mstr (location_id, location_name, delete_ind) VALUES (?, 'Overridden', 'N'), (?, 'Plain', 'N')", overridden, plain);

			// Two installations get the same override table. One keeps the default order; the
			// other also sets CoverPageOverridePracticeOnTop0.
			ServiceRun locationFirst = new ServiceRun("override-location", s => s["UseGalraNoCoverPage"] = "True");
			ServiceRun practiceFirst = new ServiceRun("override-practice", s => { s["UseGalraNoCoverPage"] = "True"; s["CoverPageOverridePracticeOnTop0"] = "True"; });
			using (locationFirst)
			using (practiceFirst)
			{
				foreach (ServiceRun run in new[] { locationFirst, practiceFirst })
				{
					TestEnv.CreateRightFaxServer("localhost", run.Dir);
					string dbs = run.Settings["AppDataFolder"] + "FaxDBS/";
					Directory.CreateDirectory(dbs);
					// There is one override for the location and one for practice 0777, both from
					// the EMR source, plus one from another source that must never be chosen.
					File.WriteAllText(dbs + "CoverPageOverrideDB.xml",
						"<DBCoverPageOverride>" +
						"<CoverPageOverride><DataSource>EMR</DataSource><Type>Location</Type><Id>" + overridden + "</Id><CoverPageName>location.doc</CoverPageName></CoverPageOverride>" +
						"<CoverPageOverride><DataSource>EMR</DataSource><Type>Practice</Type><Id>0777</Id><CoverPageName>practice.doc</CoverPageName></CoverPageOverride>" +
						"<CoverPageOverride><DataSource>OTHER</DataSource><Type>Practice</Type><Id>0777</Id><CoverPageName>other.doc</CoverPageName></CoverPageOverride>" +
						"</DBCoverPageOverride>");
					run.Start();
				}

				// By default a location override wins over the practice override, and a location
				// without its own override falls back to the practice. With the practice on top,
				// the practice override wins even where the location has one.
				DropFor(locationFirst, overridden);
				Assert.Equal("location.doc", ChosenCoverPage(locationFirst, "Overridden"));
				DropFor(locationFirst, plain);
				Assert.Equal("practice.doc", ChosenCoverPage(locationFirst, "Plain"));
				DropFor(practiceFirst, overridden);
				Assert.Equal("practice.doc", ChosenCoverPage(practiceFirst, "Overridden"));
			}
		}

		/// <summary>
		/// Creates a pending EMR fax for practice 0777 at the given location and drops its queue
		/// files under that EMR id.
		/// </summary>
		private static string DropFor(ServiceRun run, Guid location)
		{
			Guid id = Emr.NewPendingFax("0777", location);
			return Faxes.Drop(run.Queue, "tif", "5551234567", "", id.ToString());
		}

		/// <summary>The cover page the scheduler chose for the fax of the named location.</summary>
		private static string ChosenCoverPage(ServiceRun run, string location)
		{
			string check = "Check for coverpage override, Location " + location + ", Practice Override Clinic";
			string chosen = "Coverpage overridden, new cover is ";
			string log = string.Empty;
			// The choice is taken from the first "Coverpage overridden" line after this location's
			// check line. That way a choice logged earlier for another fax is not picked up.
			Func<int> chosenAt = () =>
			{
				log = File.Exists(run.Log) ? File.ReadAllText(run.Log) : string.Empty;
				int checkAt = log.IndexOf(check);
				return checkAt < 0 ? -1 : log.IndexOf(chosen, checkAt);
			};
			Assert.True(TestEnv.WaitFor(() => chosenAt() > 0, 60), log);
			// The cover name is the rest of that line, up to the newline.
			string line = log.Substring(chosenAt() + chosen.Length);
			return line.Substring(0, line.IndexOf('\n')).Trim();
		}
	}
}
