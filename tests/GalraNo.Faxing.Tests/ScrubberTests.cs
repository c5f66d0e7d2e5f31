/*
 * Runs the FaxManScrubber program, and the service that launches it, against installations made by
 * ServiceRun. The first test stages aged and recent data everywhere the scrubber works: trace
 * logs, the outbound status XML and its queue files, the inbound fax database, dated archive
 * folders and the FaxMan server logs. It runs the scrubber until it exits, then checks what was
 * archived under the old day's folder, what was purged, what stayed, and what the EMR rows say.
 * The second test sets the daily maintenance time one minute ahead and waits for the service log
 * to report the scrubber's start and end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class ScrubberTests
	{
		public ScrubberTests()
		{
			TestEnv.Initialize();
		}

		/// <summary>
		/// Forty days back is older than the AgedData of 30 set below but younger than the 60-day
		/// purge ages. Rows and files dated here are therefore archived, not deleted.
		/// </summary>
		private static readonly DateTime Old = DateTime.Now.AddDays(-40);

		/// <summary>
		/// One FaxStatusDB.xml row with job id 1001, server reference 31 and the FaxMan service.
		/// The sent date serves as both modified time and sent time.
		/// </summary>
		private static XElement StatusRow(string id, string status, DateTime sent, string queue)
		{
			return new XElement("FaxStatus", new XElement("FaxID", id), new XElement("JobID", "1001"),
				new XElement("StatusCode", status), new XElement("StatusInfo", status), new XElement("SrvrRefID", "31"),
				new XElement("ModifiedTime", sent.ToString()), new XElement("SentTime", sent.ToString()),
				new XElement("Retries", "0"), new XElement("QueueFolder", queue), new XElement("FaxService", "FaxMan"));
		}

		/// <summary>
		/// A FaxMan log line: the id, then the same date twice in yyyy-MM-dd HH:mm:ss form.
		/// </summary>
		private static string FaxManLine(int id, DateTime date)
		{
			return id + "," + date.ToString("yyyy-MM-dd HH:mm:ss") + "," + date.ToString("yyyy-MM-dd HH:mm:ss");
		}

		[Fact]
		public void ScrubberPassArchivesPurgesReconcilesAndCloses()
		{
			ServiceRun run = new ServiceRun("scrubber", s =>
			{
				s["ServiceType"] = "FaxMan";
				s["InboundFaxingEnabled"] = "True";
				s["AgedData"] = "30";
				s["PurgeLogFilesDays"] = "60";
				s["PurgeFaxFilesDays"] = "60";
			});
			string data = run.Settings["AppDataFolder"];
			string queue = run.Queue;
			string oldDay = Old.ToString("yyyy-MM-dd");

			// Logs: one older than AgedData, and the live one.
			Directory.CreateDirectory(data + "FaxLOG");
			// Only the aged trace file should move to Archive/<day>/FaxLog. The live 0000 file
			// must stay.
			File.WriteAllText(data + "FaxLOG/NgFaxMachine-Trace-0001.log", "old");
			File.SetLastWriteTime(data + "FaxLOG/NgFaxMachine-Trace-0001.log", Old);
			File.WriteAllText(data + "FaxLOG/NgFaxMachine-Trace-0000.log", "");

			// Outbound status: two old rows with their files, two recent ones pending in the EMR, one
			// without a sent time.
			string oldSent = Guid.NewGuid().ToString(), oldFailed = Guid.NewGuid().ToString(), unsent = Guid.NewGuid().ToString();
			// These two faxes have pending EMR rows and recent delivered and deliver_failure
			// statuses. After the pass the EMR must read Sent and Failed, and the delivered fax
			// must get fax_id 31 from its SrvrRefID.
			Guid sent = Emr.NewPendingFax(), failed = Emr.NewPendingFax();
			Directory.CreateDirectory(queue + "Sent");
			Directory.CreateDirectory(queue + "Failed");
			File.WriteAllText(queue + "Sent/" + oldSent + ".tif", "");
			File.WriteAllText(queue + "Failed/" + oldFailed + ".fmi", "");
			Directory.CreateDirectory(data + "FaxDBS");
			XElement unsentRow = StatusRow(unsent, "scheduled", Old, queue);
			// A row with no sent time must stay in the database even though its date is old.
			unsentRow.Element("SentTime").Value = "";
			new XElement("DBFax", unsentRow, StatusRow(oldSent, "delivered", Old, queue), StatusRow(oldFailed, "fatal", Old, queue),
				StatusRow(sent.ToString(), "delivered", DateTime.Now, queue), StatusRow(failed.ToString(), "deliver_failure", DateTime.Now, queue))
				.Save(data + "FaxDBS/FaxStatusDB.xml");

			// Inbound: one old row and one recent.
			Guid oldInbound = Guid.NewGuid(), newInbound = Guid.NewGuid();
			// Points the in-process inbound database at this run's data folder, so the rows
			// written here are in the file the scrubber reads.
			InboundFaxDB.Filename = data + "FaxDBS/InboundFaxDB.xml";
			InboundFaxDB.Instance.LoadData();
			foreach (Guid id in new[] { oldInbound, newInbound })
			{
				InboundFaxDB.Instance.UpdateAndSave(new InboundFax { FaxId = id, ProviderFaxId = "p", PortNumber = "1", SenderId = "s",
					ReceivedDateTime = id == oldInbound ? Old : DateTime.Now, ProcessedDateTime = DateTime.Now, Description = "", FileName = id + ".tif" });
			}

			// Archive folders: one past the purge age in each place.
			Directory.CreateDirectory(data + "Archive/2000-01-01");
			// The 2000-01-01 folders are past the 60-day purge and must be deleted, while the
			// folder for the old day stays.
			Directory.CreateDirectory(queue + "Archive/2000-01-01");

			// FaxMan logs: the cutoff is AgedData, not the purge days.
			Directory.CreateDirectory(run.Dir + "FaxManServer");
			File.WriteAllLines(run.Dir + "FaxManServer/Failed.log", new[] { FaxManLine(1, DateTime.Now.AddDays(-70)), FaxManLine(7, DateTime.Now.AddDays(-45)), FaxManLine(2, DateTime.Now.AddDays(-10)) });
			File.WriteAllLines(run.Dir + "FaxManServer/Completed.log", new[] { FaxManLine(3, DateTime.Now.AddDays(-70)), FaxManLine(4, DateTime.Now.AddDays(-10)) });
			File.WriteAllLines(run.Dir + "FaxManServer/Received.log", new[] { FaxManLine(5, DateTime.Now.AddDays(-70)), FaxManLine(6, DateTime.Now.AddDays(-10)) });

			// The scrubber is run directly under mono from the installation folder and must exit
			// on its own within two minutes.
			ProcessStartInfo start = new ProcessStartInfo("mono", run.Dir + "FaxManScrubber.exe");
			start.UseShellExecute = false;
			start.WorkingDirectory = run.Dir;
			using (Process scrubber = Process.Start(start))
			{
				Assert.True(scrubber.WaitForExit(120000), "the scrubber did not close itself");
			}

			Assert.True(File.Exists(data + "Archive/" + oldDay + "/FaxLog/NgFaxMachine-Trace-0001.log"));
			Assert.True(File.Exists(data + "FaxLOG/NgFaxMachine-Trace-0000.log"));

			// Old outbound rows go into a single Out*.xml in the day folder, their queue files
			// move to the matching Archive subfolders, and the delivered row leaves the live
			// status database.
			string archivedOut = File.ReadAllText(Directory.GetFiles(data + "Archive/" + oldDay, "Out*.xml").Single());
			Assert.Contains(oldSent, archivedOut);
			Assert.Contains(oldFailed, archivedOut);
			Assert.True(File.Exists(queue + "Archive/" + oldDay + "/Sent/" + oldSent + ".tif"));
			Assert.True(File.Exists(queue + "Archive/" + oldDay + "/Failed/" + oldFailed + ".fmi"));
			string status = File.ReadAllText(data + "FaxDBS/FaxStatusDB.xml");
			Assert.DoesNotContain(oldSent, status);
			Assert.Contains(sent.ToString(), status);
			Assert.Contains(unsent, status);

			Assert.Contains(oldInbound.ToString(), File.ReadAllText(Directory.GetFiles(data + "Archive/" + oldDay, "In*.xml").Single()));
			string inbound = File.ReadAllText(data + "FaxDBS/InboundFaxDB.xml");
			Assert.DoesNotContain(oldInbound.ToString(), inbound);
			Assert.Contains(newInbound.ToString(), inbound);

			Assert.False(Directory.Exists(data + "Archive/2000-01-01"));
			Assert.False(Directory.Exists(queue + "Archive/2000-01-01"));
			Assert.True(Directory.Exists(queue + "Archive/" + oldDay));

			Assert.Equal("Sent", Emr.Status(sent));
			Assert.Equal("Failed", Emr.Status(failed));
			Assert.Equal(31, Convert.ToInt32(Emr.Scalar("SELECT fax_id FROM fax_result WHERE fax_result_id = ?", sent)));

			Assert.Equal(new[] { "2" }, File.ReadAllLines(run.Dir + "FaxManServer/Failed.log").Select(l => l.Split(',')[0]));
			Assert.Equal(new[] { "4" }, File.ReadAllLines(run.Dir + "FaxManServer/Completed.log").Select(l => l.Split(',')[0]));
			Assert.Equal(new[] { "6" }, File.ReadAllLines(run.Dir + "FaxManServer/Received.log").Select(l => l.Split(',')[0]));
		}

		[Fact]
		public void ServiceStartsTheScrubberAtTheMaintenanceTime()
		{
			// The alarm is the next minute, at least 15 s ahead, so the service starts before it.
			if (DateTime.Now.Second > 45) System.Threading.Thread.Sleep((61 - DateTime.Now.Second) * 1000);
			DateTime alarm = DateTime.Now.AddMinutes(1);
			using (ServiceRun run = new ServiceRun("daily", s =>
			{
				s["EmulationMode"] = "true";
				s["DataMaintenanceRunTime"] = alarm.ToString("HH:mm");
			}))
			{
				run.Start();
				// Up to three minutes are allowed for the alarm and the service start to produce
				// the start line, then one more minute for the scrubber to finish.
				Assert.True(run.LogSays("FaxManScrubber Started", 180));
				Assert.Contains("Starting FaxManScrubber!", File.ReadAllText(run.Log));
				Assert.True(run.LogSays("FaxManScrubber Done!", 60));
			}
		}
	}
}
