/*
 * Checks the rules a FaxJob follows as its status changes: which polling status each fax status
 * leads to, how failed submissions are retried and noted in the status database, how status codes
 * become display strings, and how application errors are sorted into document errors and retryable
 * failures. Each test builds a fresh job with Faxes.Job after the constructor sets up the shared
 * test environment.
 */
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class JobRuleTests
	{
		public JobRuleTests()
		{
			TestEnv.Initialize();
		}

		[Fact]
		public void FailedSubmissionIsRetriedUpToMaxRetriesThenFails()
		{
			FaxJob job = Faxes.Job("tif", "5551234567");
			job.UpdateStatus(FaxStatus.submission_failure, "line busy");
			// Each pass stands for one allowed retry. The job must ask to be rescheduled with its
			// interval not yet elapsed, then record one more failure, so the stored note carries
			// the count, e.g. "line busy [Retry #1]" on the first pass. After RetryTimesOnFailure
			// failures the job must report Failed.
			for (int retry = 1; retry <= ServerParams.RetryTimesOnFailure; retry++)
			{
				Assert.Equal(FaxJob.PollingStatus.Reschedule, job.GetPollingStatus());
				Assert.False(job.SchedulingIntervalElapsed());
				job.UpdateStatus(FaxStatus.deliver_failure, "line busy");
				Assert.Equal("line busy [Retry #" + retry + "]", FaxStatusDB.Instance.GetRow(job.FMIFileInfo.NgFaxId)["StatusInfo"]);
			}
			Assert.Equal(FaxJob.PollingStatus.Failed, job.GetPollingStatus());
		}

		[Fact]
		public void PollingStatusFollowsTheJobStatus()
		{
			FaxJob job = Faxes.Job("tif", "5551234567");
			job.UpdateStatus(FaxStatus.submitted, "sent");
			Assert.Equal(FaxJob.PollingStatus.Query, job.GetPollingStatus());
			job.UpdateStatus(FaxStatus.delivered, "ok");
			Assert.Equal(FaxJob.PollingStatus.Sent, job.GetPollingStatus());
			job.UpdateStatus(FaxStatus.document_error, "bad document");
			Assert.Equal(FaxJob.PollingStatus.Failed, job.GetPollingStatus());
			job.UpdateStatus(FaxStatus.fatal, "check failed");
			Assert.Equal(FaxJob.PollingStatus.Failed, job.GetPollingStatus());
		}

		[Fact]
		public void StatusStringsAndRetryNotes()
		{
			Assert.Equal("Sent", FaxJob.GetJobStatusString(FaxStatus.delivered));
			Assert.Equal("Pending", FaxJob.GetJobStatusString(FaxStatus.submitted));
			Assert.Equal("Pending", FaxJob.GetJobStatusString(FaxStatus.scheduled));
			Assert.Equal("Failed", FaxJob.GetJobStatusString(FaxStatus.submission_failure));
			Assert.Equal("Failed", FaxJob.GetJobStatusStringFromCode("deliver_failure"));
			// A retry count of 0 leaves the detail untouched and 3 appends the retry number. For 4
			// the note is expected to say that all retries were spent.
			Assert.Equal("busy", FaxUtils.ModifyStatusDetailsForRetries("busy", 0));
			Assert.Equal("busy [Retry #3]", FaxUtils.ModifyStatusDetailsForRetries("busy", 3));
			Assert.Equal("busy [Failed all retry attempts]", FaxUtils.ModifyStatusDetailsForRetries("busy", 4));
		}

		[Fact]
		public void DocumentErrorsEndTheJobAndServerErrorsAreRetried()
		{
			FaxJob job = Faxes.Job("tif", "5551234567");
			FaxErrors.HandleAppErr(FaxErrors.NewErr(FaxErrors.DocSubmit, "Wrong Password"), job);
			Assert.Equal(FaxStatus.document_error, job.StatusCode);
			Assert.Equal("Error submitting document -- Wrong Password", job.StatusDescription);
			// A server-check error moves the same job back to submission_failure, so a later error
			// replaces an earlier document_error. An exception of no known kind also becomes
			// submission_failure, with its message as the description.
			FaxErrors.HandleAppErr(FaxErrors.NewErr(FaxErrors.ProtusCheck, "timeout"), job);
			Assert.Equal(FaxStatus.submission_failure, job.StatusCode);
			FaxErrors.HandleAppErr(new System.ApplicationException("other"), job);
			Assert.Equal(FaxStatus.submission_failure, job.StatusCode);
			Assert.Equal("other", job.StatusDescription);
		}
	}
}
