/*
 * Runs the installed fax service end to end against a RightFax server held as folders, the EMR
 * database and captured mail. Each test drops a fax with a pending EMR row into the queue, starts
 * the service, and waits for the queue files to land in Sent or Failed. It then checks the
 * FaxStatusDB.xml row, the EMR fax_result, the mail notice and, where relevant, the server's fax
 * folders and the engine processes. Failing faxes and state from an earlier run are staged before
 * Start, so the service finds them when it starts.
 */
using System;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class ServiceTests
	{
		public ServiceTests()
		{
			TestEnv.Initialize();
		}

		/// <summary>
		/// Returns null while the status file does not exist yet, and also when no row has the
		/// given FaxID.
		/// </summary>
		private static XElement StatusRow(ServiceRun run, string id)
		{
			if (!File.Exists(run.FaxStatusDB)) return null;
			return XDocument.Parse(File.ReadAllText(run.FaxStatusDB)).Root.Elements("FaxStatus")
				.FirstOrDefault(e => (string)e.Element("FaxID") == id);
		}

		/// <summary>
		/// The queue files are named after a new pending EMR row, so that row can be updated when
		/// the fax ends.
		/// </summary>
		private static string DropWithEmrRow(ServiceRun run, string number)
		{
			return Faxes.Drop(run.Queue, "tif", number, id: Emr.NewPendingFax().ToString());
		}

		[Fact]
		public void OutboundFaxIsDeliveredAndStopEndsTheEngines()
		{
			using (ServiceRun run = new ServiceRun("outbound"))
			{
				TestEnv.CreateRightFaxServer("localhost", run.Dir);
				run.Start();
				string id = DropWithEmrRow(run, "(555) 123-4567");

				// The server handle stored as SrvrRefID names the fax folder on the server and is
				// written to the EMR as fax_id.
				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Sent/" + id + ".tif"), 90), File.ReadAllText(run.Log));
				Assert.True(File.Exists(run.Queue + "Sent/" + id + ".fmi"));
				XElement row = StatusRow(run, id);
				Assert.Equal("delivered", (string)row.Element("StatusCode"));
				string handle = (string)row.Element("SrvrRefID");
				Assert.Contains("UserComments=" + id, File.ReadAllText(Path.Combine(run.RightFaxServer, "faxes", handle, "fax.txt")));
				Assert.Equal("Sent", Emr.Status(Guid.Parse(id)));
				Assert.Equal(handle, Emr.Scalar("SELECT fax_id FROM fax_result WHERE fax_result_id = ?", Guid.Parse(id)).ToString());
				Assert.True(TestEnv.WaitFor(() => TestEnv.Smtp.MessagesWith(id).Count > 0, 10));
				Assert.Contains("Subject: SUCCESSFUL FAX: from \"Front desk\" to \"Dr Smith\"", TestEnv.Smtp.MessagesWith(id)[0]);

				// Engine processes started from this installation exist while it runs and must all
				// end within 10 seconds of Stop.
				Assert.NotEmpty(run.Processes("GalraNo.Faxing.FaxEngine.exe"));
				run.Stop();
				Assert.True(TestEnv.WaitFor(() => run.Processes("GalraNo.Faxing.FaxEngine.exe").Count == 0, 10));
				Assert.Contains("is NOW stopped", File.ReadAllText(run.Log));
			}
		}

		[Fact]
		public void WrongRightFaxPasswordOrMissingDocumentFailsTheFax()
		{
			using (ServiceRun run = new ServiceRun("wrong-password"))
			{
				// The accounts file gives the test user a different password, so the submission is
				// refused with Wrong Password.
				File.WriteAllText(Path.Combine(TestEnv.CreateRightFaxServer("localhost", run.Dir), "accounts"), TestEnv.RightFaxUser + "=changed\n");
				// A fax whose document is still missing ten minutes after its fmi was written.
				string missing = DropWithEmrRow(run, "5551234567");
				// Removing the document and dating the fmi 11 minutes back makes it older than the
				// ten-minute wait, so this fax must end in Failed.
				File.Delete(run.Queue + missing + ".tif");
				File.SetLastWriteTime(run.Queue + missing + ".fmi", DateTime.Now.AddMinutes(-11));
				run.Start();
				string id = DropWithEmrRow(run, "5551234567");

				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Failed/" + id + ".fmi"), 90), File.ReadAllText(run.Log));
				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Failed/" + missing + ".fmi"), 30), File.ReadAllText(run.Log));
				Assert.Equal("Failed", Emr.Status(Guid.Parse(missing)));
				Assert.Equal("Failed", Emr.Status(Guid.Parse(id)));
				Assert.Contains("Wrong Password", (string)Emr.Scalar("SELECT failure_reason FROM fax_result WHERE fax_result_id = ?", Guid.Parse(id)));
				Assert.True(TestEnv.WaitFor(() => TestEnv.Smtp.MessagesWith(id).Count > 0, 10));
				string mail = TestEnv.Smtp.MessagesWith(id)[0];
				Assert.Contains("Subject: FAILED FAX", mail);
				Assert.Contains("Wrong Password", mail);
			}
		}

		[Fact]
		public void EngineReportsAProviderItCannotCreate()
		{
			using (ServiceRun run = new ServiceRun("no-provider"))
			{
				// Without the provider library the service logs a startup failure for the base
				// port, saying the fax provider cannot be created.
				File.Delete(run.Dir + "GalraNo.Faxing.SvcProvider.RightFax.dll");
				run.Start();
				Assert.True(run.LogSays("Machine startup failure -- Port:" + run.Settings["FaxMachineBasePort"] + "  Cannot create fax provider", 30));
			}
		}

		[Fact]
		public void EmulationModeDeliversWithoutTheServer()
		{
			using (ServiceRun run = new ServiceRun("emulation", s => s["EmulationMode"] = "true"))
			{
				run.Start();
				string id = DropWithEmrRow(run, "5551234567");

				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Sent/" + id + ".fmi"), 90), File.ReadAllText(run.Log));
				Assert.Equal("delivered", (string)StatusRow(run, id).Element("StatusCode"));
				Assert.Equal("Sent", Emr.Status(Guid.Parse(id)));
				// In emulation the RightFax server folder is never created.
				Assert.False(Directory.Exists(run.RightFaxServer));
			}
		}

		[Fact]
		public void SubmittedFaxIsPolledAfterRestart()
		{
			using (ServiceRun run = new ServiceRun("restart"))
			{
				string server = TestEnv.CreateRightFaxServer("localhost", run.Dir);
				// Server fax 7 holds only a number, and the status row says submitted with handle
				// 7. After the restart the service must poll that fax to delivery rather than send
				// it again, so the server still holds just one fax.
				Directory.CreateDirectory(Path.Combine(server, "faxes", "7"));
				File.WriteAllText(Path.Combine(server, "faxes", "7", "fax.txt"), "ToFaxNumber=5551234567\n");
				string id = DropWithEmrRow(run, "5551234567");
				Directory.CreateDirectory(Path.GetDirectoryName(run.FaxStatusDB));
				XElement row = new XElement("FaxStatus",
					new XElement("FaxID", id), new XElement("JobID", "1001"), new XElement("StatusCode", "submitted"),
					new XElement("StatusInfo", "RightFax fax submission success"), new XElement("SrvrRefID", "7"),
					new XElement("ModifiedTime", DateTime.Now.ToString()), new XElement("SentTime", DateTime.Now.ToString()),
					new XElement("Retries", "0"), new XElement("QueueFolder", run.Queue), new XElement("FaxService", "RightFax"));
				// A row whose status cannot be read back ends its fax as failed.
				string unreadable = DropWithEmrRow(run, "5551234567");
				XElement unreadableRow = new XElement(row);
				unreadableRow.Element("FaxID").Value = unreadable;
				// This fax must end in Failed with submission_failure in its row and Failed in the
				// EMR.
				unreadableRow.Element("StatusCode").Value = "unknown";
				// Written before Start so the service loads both rows when it starts.
				File.WriteAllText(run.FaxStatusDB, new XElement("DBFax", row, unreadableRow).ToString());

				run.Start();

				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Sent/" + id + ".fmi"), 90), File.ReadAllText(run.Log));
				Assert.Equal("delivered", (string)StatusRow(run, id).Element("StatusCode"));
				Assert.True(TestEnv.WaitFor(() => File.Exists(run.Queue + "Failed/" + unreadable + ".fmi"), 30), File.ReadAllText(run.Log));
				Assert.Equal("submission_failure", (string)StatusRow(run, unreadable).Element("StatusCode"));
				Assert.Equal("Failed", Emr.Status(Guid.Parse(unreadable)));
				Assert.Equal("7", Emr.Scalar("SELECT fax_id FROM fax_result WHERE fax_result_id = ?", Guid.Parse(id)).ToString());
				Assert.Single(Directory.GetDirectories(Path.Combine(server, "faxes")));
			}
		}
	}
}
