/*
 * Drives RightFaxProvider against a RightFax server held as folders under TestEnv.AppDir. Send
 * takes a SentItem for the job and, by ref, an ItemStatus built from the same job, and fills in
 * the status and the server handle. Each sent fax appears as a folder named by that handle,
 * holding fax.txt and the document. CheckStatus reads that state back and returns true once it
 * reports a final status. Tests edit the folders to stage deleted faxes, and switch licensing or
 * app settings around single calls.
 */
using System;
using System.IO;
using System.Linq;
using GalraNo.Faxing.FaxInterface;
using GalraNo.Faxing.SvcProvider.RightFax;
using RFCOMAPILib;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class RightFaxProviderTests
	{
		private RightFaxProvider m_provider;

		public RightFaxProviderTests()
		{
			TestEnv.Initialize();
			m_provider = new RightFaxProvider();
		}

		private static string ServerFolder
		{
			// The folder of the configured server. Each sent fax is a subfolder "faxes/<handle>"
			// whose fields are written in fax.txt as Name=value lines.
			get { return Path.Combine(TestEnv.AppDir, "RightFaxServers", RightFaxParams.ServerName); }
		}

		/// <summary>
		/// ConvertFrom copies the job's fields into a fresh ItemStatus, which Send and CheckStatus
		/// then update by ref.
		/// </summary>
		private static ItemStatus StatusOf(FaxJob job)
		{
			ItemStatus status = new ItemStatus();
			status.ConvertFrom(job);
			return status;
		}

		private static string SentFax(string handle)
		{
			return File.ReadAllText(Path.Combine(ServerFolder, "faxes", handle, "fax.txt"));
		}

		[Fact]
		public void TiffIsSubmittedThenDelivered()
		{
			FaxJob job = Faxes.Job("tif", "(555) 123-4567");
			ItemStatus status = StatusOf(job);

			m_provider.Send(new SentItem(job), ref status);
			Assert.Equal(FaxStatus.submitted, status.Status);
			// The number reaches the server with its punctuation removed, so "(555) 123-4567"
			// becomes 5551234567. The fax id travels in UserComments.
			Assert.Contains("ToFaxNumber=5551234567", SentFax(status.ServerRefId));
			Assert.Contains("UserComments=" + job.FMIFileInfo.NgFaxId, SentFax(status.ServerRefId));
			Assert.True(File.Exists(Path.Combine(ServerFolder, "faxes", status.ServerRefId, job.FMIFileInfo.NgFaxId + ".tif")));

			Assert.True(m_provider.CheckStatus(ref status));
			Assert.Equal(FaxStatus.delivered, status.Status);
		}

		[Fact]
		public void BadAccountsAreRefused()
		{
			FaxJob job = Faxes.Job("tif", "5551234567");
			ItemStatus status = StatusOf(job);
			status.Password = "wrong";
			// A refusal comes back as ApplicationException: Source names the failing step,
			// "DocSub" here, and Message holds the reason.
			ApplicationException wrong = Assert.Throws<ApplicationException>(() => m_provider.Send(new SentItem(job), ref status));
			Assert.Equal("DocSub", wrong.Source);
			Assert.Equal("Wrong Password", wrong.Message);

			// With an unknown user, the refusal comes from the login itself rather than from the
			// password check.
			status.UserId = "nobody";
			ApplicationException unknown = Assert.Throws<ApplicationException>(() => m_provider.Send(new SentItem(job), ref status));
			Assert.Equal("RightFax authentication login failure", unknown.Message);
		}

		[Fact]
		public void PdfNeedsTheLicensedPdfModule()
		{
			FaxJob job = Faxes.Job("pdf", "5551234567");
			ItemStatus status = StatusOf(job);
			ApplicationException refused = Assert.Throws<ApplicationException>(() => m_provider.Send(new SentItem(job), ref status));
			Assert.Equal("RightFax PDF Module is NOT Licensed !!", refused.Message);

			// The licence flag is shared by the whole process. The finally block resets it so the
			// other tests still see PDF refused.
			ServerInfo.SetPDFModuleLicensed(BoolType.True);
			try
			{
				m_provider.Send(new SentItem(job), ref status);
				Assert.Equal(FaxStatus.submitted, status.Status);
			}
			finally
			{
				ServerInfo.SetPDFModuleLicensed(BoolType.False);
			}
		}

		[Fact]
		public void DeletedOrUndialableFaxEndsAsDeliverFailure()
		{
			FaxJob job = Faxes.Job("tif", "5551234567");
			ItemStatus deleted = StatusOf(job);
			m_provider.Send(new SentItem(job), ref deleted);
			// An empty file named "deleted" in the fax folder marks the fax as deleted by a user.
			// A number with no digits is still accepted by Send and only fails at the status
			// check, with cmFaxErrBadNumber.
			File.WriteAllText(Path.Combine(ServerFolder, "faxes", deleted.ServerRefId, "deleted"), "");

			FaxJob noDigits = Faxes.Job("tif", "call me");
			ItemStatus undialable = StatusOf(noDigits);
			m_provider.Send(new SentItem(noDigits), ref undialable);

			Assert.True(m_provider.CheckStatus(ref deleted));
			Assert.Equal(FaxStatus.deliver_failure, deleted.Status);
			Assert.Contains("Fax deleted by user.", deleted.StatusInfo);
			Assert.True(m_provider.CheckStatus(ref undialable));
			Assert.Equal(FaxStatus.deliver_failure, undialable.Status);
			Assert.Contains("cmFaxErrBadNumber", undialable.StatusInfo);
		}

		[Fact]
		public void CoverSheetNotesAreSplitIntoShortLines()
		{
			// Twenty-five 7-letter words joined by 24 spaces make a 199-character note. It must
			// come out as 4 CoverSheetNotes lines, each under 69 characters (eight words fit in
			// 63), and joining them with spaces must give back the note exactly.
			string notes = string.Join(" ", Enumerable.Repeat("results", 25));
			FaxJob job = Faxes.Job("tif", "5551234567", "FaxComments=" + notes + "\n");
			ItemStatus status = StatusOf(job);
			m_provider.Send(new SentItem(job), ref status);

			string[] lines = SentFax(status.ServerRefId).Split('\n').Where(l => l.StartsWith("CoverSheetNotes"))
				.Select(l => l.Substring(l.IndexOf('=') + 1).TrimEnd('\r')).ToArray();
			Assert.Equal(4, lines.Length);
			Assert.All(lines, l => Assert.True(l.Length < 69));
			Assert.Equal(notes, string.Join(" ", lines));
		}

		[Fact]
		public void EmulationModeSendsWithoutTheServer()
		{
			// With EmulationMode on, even a wrong password is accepted and the handle is an
			// integer. The first status check already reports delivery, and no fax folder is added
			// on the server.
			int faxesBefore = Directory.GetDirectories(Path.Combine(ServerFolder, "faxes")).Length;
			FaxJob job = Faxes.Job("tif", "5551234567");
			ItemStatus status = StatusOf(job);
			status.Password = "wrong";
			bool done = false;
			// The calls that should see the setting run inside the lambda, and the check result is
			// carried out in done.
			TestEnv.WithAppSetting("EmulationMode", "true", () =>
			{
				m_provider.Send(new SentItem(job), ref status);
				Assert.Equal(FaxStatus.submitted, status.Status);
				Assert.True(FaxUtils.IsInt32(status.ServerRefId));
				done = m_provider.CheckStatus(ref status);
			});
			Assert.True(done);
			Assert.Equal(FaxStatus.delivered, status.Status);
			Assert.Equal(faxesBefore, Directory.GetDirectories(Path.Combine(ServerFolder, "faxes")).Length);
		}
	}
}
