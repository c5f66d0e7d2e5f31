/*
 * Integration tests of FaxQueue, NgVersion and Cache against the EMR database, which is reached
 * over ODBC through the Emr helper. Most tests build a fresh FaxQueue on the shared queue folder,
 * prepare rows directly with SQL where needed, call the queue and then check its answers or read
 * the rows back. Tests that need fixed table contents first delete the existing rows, so they do
 * not depend on earlier runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class EmrTests
	{
		public EmrTests()
		{
			TestEnv.Initialize();
		}

		private static FaxQueue NewQueue()
		{
			// The DSN name EMR and the credentials match those in the Emr helper, so the queue and
			// the test see the same database.
			return new FaxQueue(TestEnv.QueueFolder, "EMR", "emr", "emrpass");
		}

		[Fact]
		public void SchemaProbeFindsTheNewKeyAndFailureReason()
		{
			FaxQueue queue = NewQueue();
			Assert.NotNull(queue.DBClient);
			Assert.True(queue.IsDBConnected);
			Assert.True(queue.NewEMRDB);
			Assert.True(queue.HaveFailureReasonInDB);
			Assert.True(queue.FindTable("FAX_RESULT"));
			// The test expects fax_result to be found even when spelled in capitals, and a table
			// absent from the schema to give false.
			Assert.False(queue.FindTable("db_history"));
		}

		[Fact]
		public void UpdateFaxResultWritesSentAndFailed()
		{
			FaxQueue queue = NewQueue();
			Guid sent = Emr.NewPendingFax();
			Guid failed = Emr.NewPendingFax();

			FaxJob job = FaxJob.NewJob(queue, sent + ".fmi");
			job.FMIFileInfo.NgFaxId = sent.ToString();
			// A fixed delivery time lets the year_sent to second_sent columns be checked exactly.
			job.DeliverTime = new DateTime(2026, 3, 4, 5, 6, 7);
			// The third argument 42 is expected to end up in fax_id. For the failed job, the
			// non-numeric text is expected to leave fax_id NULL.
			job.UpdateStatus(FaxStatus.delivered, "Fax delivery successful", "42");
			Assert.True(queue.UpdateFaxResult(job));

			FaxJob bad = FaxJob.NewJob(queue, failed + ".fmi");
			bad.FMIFileInfo.NgFaxId = failed.ToString();
			bad.UpdateStatus(FaxStatus.deliver_failure, "Bad fax number", "not a number");
			Assert.True(queue.UpdateFaxResult(bad));

			Assert.Equal("Sent", Emr.Status(sent));
			Assert.Equal(42, Convert.ToInt32(Emr.Scalar("SELECT fax_id FROM fax_result WHERE fax_result_id = ?", sent)));
			// Concatenating the integer columns adds no zero padding, hence 2026-3-4 5:6:7.
			Assert.Equal("2026-3-4 5:6:7", Emr.Scalar(
				"SELECT year_sent || '-' || month_sent || '-' || day_sent || ' ' || hour_sent || ':' || minute_sent || ':' || second_sent FROM fax_result WHERE fax_result_id = ?", sent));
			// doc_id was inserted empty, and the update is expected to fill in this value.
			Assert.Equal("11111111-1111-1111-1111-111111111111", Emr.Scalar("SELECT doc_id FROM fax_result WHERE fax_result_id = ?", sent));
			Assert.Equal("Failed", Emr.Status(failed));
			Assert.Equal("Bad fax number", Emr.Scalar("SELECT failure_reason FROM fax_result WHERE fax_result_id = ?", failed));
			Assert.Equal(DBNull.Value, Emr.Scalar("SELECT fax_id FROM fax_result WHERE fax_result_id = ?", failed));
		}

		[Fact]
		public void AreaCodeRulesRewriteTheNumber()
		{
			Emr.Execute("DELETE FROM area_code_rules");
			// Going by the expected results, the second value is put in front of the number with
			// its spaces trimmed (' 9 ' gives 9). With a third value of '1' the area code is kept,
			// so 7771234567 becomes 87771234567.
			Emr.Execute("INSERT INTO area_code_rules VALUES ('555', ' 9 ', '0'), ('777', '8', '1')");
			FaxQueue queue = NewQueue();

			// dial_area_code '0' drops the country and area codes.
			Assert.Equal("91234567", queue.ResolveAreaCodeRules("15551234567"));
			Assert.Equal("91234567", queue.ResolveAreaCodeRules("5551234567"));
			Assert.Equal("87771234567", queue.ResolveAreaCodeRules("7771234567"));
			// A number whose area code has no rule, and a seven-digit number, are expected to pass
			// through unchanged.
			Assert.Equal("3331234567", queue.ResolveAreaCodeRules("3331234567"));
			Assert.Equal("1234567", queue.ResolveAreaCodeRules("1234567"));
		}

		[Fact]
		public void PracticeAndLocationOfAFax()
		{
			Guid location = Guid.NewGuid();
			Guid fax = Emr.NewPendingFax("0042", location);
			FaxQueue queue = NewQueue();

			string practiceId;
			Guid locationId;
			Assert.True(queue.GetPracticeIdAndLocationId(fax, out practiceId, out locationId));
			Assert.Equal("0042", practiceId);
			Assert.Equal(location, locationId);

			// An id with no row is expected to give false and to set both outputs to empty values.
			Assert.False(queue.GetPracticeIdAndLocationId(Guid.NewGuid(), out practiceId, out locationId));
			Assert.Equal(string.Empty, practiceId);
			Assert.Equal(Guid.Empty, locationId);
		}

		[Fact]
		public void ConnectionIsLostAndRegained()
		{
			FaxQueue queue = NewQueue();
			Assert.NotNull(queue.DBClient);
			Assert.True(queue.CheckDatabaseConnection());

			// The DSN is broken and the other server sessions of user emr are ended, so the
			// queue's connection drops and cannot reopen. The pid check spares the session that
			// runs this statement.
			queue.DataSource = "NoSuchDsn";
			Emr.Execute("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE usename = 'emr' AND pid <> pg_backend_pid()");
			Assert.False(queue.CheckDatabaseConnection());
			Assert.False(queue.IsDBConnected);

			// Restoring the DSN lets CheckDatabaseConnection reconnect on its own.
			queue.DataSource = "EMR";
			Assert.True(queue.CheckDatabaseConnection());
			Assert.True(queue.IsDBConnected);
		}

		[Fact]
		public void VerifyDBAcceptsAnEmrDatabase()
		{
			NgVersion.VerifyDB(NewQueue());
			Assert.Equal("5.8.0", NgVersion.GetDB5xVersion(NewQueue()).ToString());
		}

		[Fact]
		public void CacheHoldsPracticesAndLocations()
		{
			Guid location = Guid.NewGuid();
			Emr.Execute("DELETE FROM practice");
			Emr.Execute("DELETE FROM location_mstr");
			// Practice 0002 has 'Y' in its last column and is expected to be left out of the
			// cache. That gives one practice and a null lookup for 0002.
			Emr.Execute("INSERT INTO practice VALUES ('0001', 'Main Street Clinic', '1 Main St', '', 'Springfield', 'IL', '62701', '2175550100', '2175550101', 'N'), ('0002', 'Closed', '', '', '', '', '', '', '', 'Y')");
			Emr.Execute("INSERT INTO location_mstr VALUES (?, 'North Office', '9 Elm St', 'Suite 2', 'Springfield', 'IL', '62702', '2175550200', '2175550201', 'N')", location);

			using (Cache cache = new Cache("EMR", "emr", "emrpass"))
			{
				cache.HidrateCache();
				Assert.Single(cache.Practices);
				Assert.Equal("Main Street Clinic", cache.GetPractice("0001").Name);
				Assert.Null(cache.GetPractice("0002"));
				Assert.Equal("North Office", cache.GetLocation(location).Name);
			}
		}
	}
}
