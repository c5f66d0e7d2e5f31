/*
 * Exercises the XML-backed stores for cover page overrides, modem status, inbound faxes and fax
 * status through their shared Instance objects. Each test writes with UpdateAndSave or a
 * delete-and-save call, then calls LoadData before asserting, so the checks follow a reload. The
 * modem and inbound stores are given file names under TestEnv.Root before their first LoadData.
 * The fax status store got its file in TestEnv.Initialize.
 */
using System;
using System.Data;
using System.IO;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	/// <summary>The XML databases: cover page overrides, modem status, inbound faxes, fax status.</summary>
	public class StoreTests
	{
		public StoreTests()
		{
			TestEnv.Initialize();
		}

		[Fact]
		public void CoverPageOverridesAreKeptPerDataSource()
		{
			// Rows are keyed by data source and id, not by type. The second EMR/L1 save replaces
			// a.doc with b.doc, while OTHER/L1 stays a separate row.
			CoverPageOverrideDB.Instance.UpdateAndSave(new CoverPageOverride { DataSource = "EMR", Type = OverrideType.Location, Id = "L1", CoverPageName = "a.doc" });
			CoverPageOverrideDB.Instance.UpdateAndSave(new CoverPageOverride { DataSource = "EMR", Type = OverrideType.Location, Id = "L1", CoverPageName = "b.doc" });
			CoverPageOverrideDB.Instance.UpdateAndSave(new CoverPageOverride { DataSource = "OTHER", Type = OverrideType.Practice, Id = "L1", CoverPageName = "c.doc" });
			CoverPageOverrideDB.Instance.UpdateAndSave(new CoverPageOverride { DataSource = "EMR", Type = OverrideType.Practice, Id = "P1", CoverPageName = "d.doc" });
			CoverPageOverrideDB.Instance.DeleteRecordAndSave("EMR", "P1");
			CoverPageOverrideDB.Instance.LoadData();

			// With P1 deleted, EMR holds only its L1 row.
			Assert.Single(CoverPageOverrideDB.Instance.GetAllRows("EMR"));
			Assert.Equal("b.doc", CoverPageOverrideDB.Instance.GetRow("EMR", "L1")["CoverPageName"]);
			Assert.Equal("c.doc", CoverPageOverrideDB.Instance.GetRow("OTHER", "L1")["CoverPageName"]);
			Assert.Null(CoverPageOverrideDB.Instance.GetRow("EMR", "P1"));

			CoverPageOverrideDB.Instance.DeleteRecordAndSave("EMR", "L1");
			CoverPageOverrideDB.Instance.DeleteRecordAndSave("OTHER", "L1");
			// GetAllRows with no data source spans every source, so it is empty only once both L1
			// rows are gone.
			Assert.Empty(CoverPageOverrideDB.Instance.GetAllRows());
		}

		[Fact]
		public void ModemStatusIsSavedPerPort()
		{
			// The file name must be set before the first LoadData so that the rows land in this
			// test's folder.
			ModemStatusDB.Filename = TestEnv.Root + "ModemStatusDB.xml";
			ModemStatusDB.Instance.LoadData();
			ModemStatusDB.Instance.UpdateAndSave(new ModemStatus { PortNumber = 3, StatusDescription = "Ready", SentFaxCount = 1 });
			// The same port number, so this save replaces the port 3 row and its counts.
			ModemStatusDB.Instance.UpdateAndSave(new ModemStatus { PortNumber = 3, StatusDescription = "Sending", SentFaxCount = 2, FailedFaxCount = 1 });
			ModemStatusDB.Instance.LoadData();

			ModemStatus status = ModemStatusDB.Instance.GetModemStatus(3);
			Assert.Equal("Sending", status.StatusDescription);
			Assert.Equal(2, status.SentFaxCount);
			Assert.Equal(1, status.FailedFaxCount);
			Assert.Null(ModemStatusDB.Instance.GetModemStatus(4));
		}

		[Fact]
		public void InboundFaxesAreFoundAndOldOnesDeleted()
		{
			InboundFaxDB.Filename = TestEnv.Root + "InboundFaxDB.xml";
			InboundFaxDB.Instance.LoadData();
			Guid oldFax = Guid.NewGuid(), newFax = Guid.NewGuid();
			// The apostrophe in this provider id checks that GetRow finds a key holding a quote
			// character.
			InboundFaxDB.Instance.UpdateAndSave(new InboundFax { FaxId = oldFax, ProviderFaxId = "O'Neil-1", PortNumber = "1", SenderId = "x",
				ReceivedDateTime = DateTime.Now.AddDays(-5), ProcessedDateTime = DateTime.Now, Description = "", FileName = "old.tif" });
			InboundFaxDB.Instance.UpdateAndSave(new InboundFax { FaxId = newFax, ProviderFaxId = "p-2", PortNumber = "1", SenderId = "x",
				ReceivedDateTime = DateTime.Now, ProcessedDateTime = DateTime.Now, Description = "", FileName = "new.tif" });
			InboundFaxDB.Instance.LoadData();

			Assert.Equal(oldFax, InboundFaxDB.Instance.GetRow("O'Neil-1")["FaxId"]);
			Assert.Equal(newFax, InboundFaxDB.Instance.GetRowByFileName("new.tif")["FaxId"]);
			Assert.Null(InboundFaxDB.Instance.GetRow("p-3"));

			// An update keeps its processed time, and a row of the same fax from another table
			// replaces the one held.
			DateTime processed = DateTime.Now.AddHours(1);
			InboundFaxDB.Instance.UpdateAndSave(new InboundFax { FaxId = newFax, ProviderFaxId = "p-2", PortNumber = "1", SenderId = "x",
				ReceivedDateTime = DateTime.Now, ProcessedDateTime = processed, Description = "", FileName = "new.tif" });
			Assert.Equal(processed, InboundFaxDB.Instance.GetRow(newFax)["ProcessedDateTime"]);
			DataTable copy = InboundFaxDB.Instance.GetDataSet().Tables["InboundFax"].Copy();
			copy.Rows.Find(newFax)["FileName"] = "copy.tif";
			InboundFaxDB.Instance.UpdateRow(copy.Rows.Find(newFax));
			Assert.Equal("copy.tif", InboundFaxDB.Instance.GetRow(newFax)["FileName"]);

			// The old fax was received five days before an earlier Now, so it falls just before
			// this cutoff. Both processed times lie after the cutoff, so the test expects deletion
			// to go by received time.
			InboundFaxDB.Instance.BatchDeleteByDateAndSave(DateTime.Now.AddDays(-5));
			InboundFaxDB.Instance.LoadData();
			Assert.Null(InboundFaxDB.Instance.GetRow(oldFax));
			Assert.NotNull(InboundFaxDB.Instance.GetRow(newFax));
		}

		[Fact]
		public void FaxStatusRowsAreSavedNumberedAndDeletedByDate()
		{
			// UpdateStatus is expected to store a row keyed by the job's NgFaxId, with the status
			// code and server reference given.
			FaxJob job = Faxes.Job("tif", "5551234567");
			job.UpdateStatus(FaxStatus.submitted, "sent to server", "12");
			FaxStatusDB.Instance.LoadData();
			DataRow row = FaxStatusDB.Instance.GetRow(job.FMIFileInfo.NgFaxId);
			Assert.Equal("submitted", row["StatusCode"]);
			Assert.Equal("12", row["SrvrRefID"]);
			// With the job's row present, the seed is above its job number. Once the table is
			// empty, it comes back as the value passed, 1001.
			Assert.True(FaxStatusDB.Instance.GetNewJobNumSeed(1001) > int.Parse(job.JobId));

			// The row is moments old, so a cutoff a day back keeps it and one a day ahead removes
			// it.
			FaxStatusDB.Instance.BatchDeleteByDateAndSave(DateTime.Now.AddDays(-1));
			Assert.NotNull(FaxStatusDB.Instance.GetRow(job.FMIFileInfo.NgFaxId));
			FaxStatusDB.Instance.BatchDeleteByDateAndSave(DateTime.Now.AddDays(1));
			FaxStatusDB.Instance.LoadData();
			Assert.Null(FaxStatusDB.Instance.GetRow(job.FMIFileInfo.NgFaxId));
			Assert.Equal(1001, FaxStatusDB.Instance.GetNewJobNumSeed(1001));
		}
	}
}
