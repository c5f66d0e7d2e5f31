/*
 * Checks the service's trace log and its outside channels. LoggingTests covers starting a new
 * logging session, rotation by size, the layout of log lines, and exceptions written to the event
 * log store named by MONO_EVENTLOG_TYPE. MailTests reads the SMTP commands and messages captured
 * by TestEnv.Smtp, both for plain text mail and for fax status notices. Tests count trace files or
 * mails before and after an action, because archived logs and earlier mails stay in place across
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using GalraNo.Faxing.FaxInterface;
using Xunit;

namespace GalraNo.Faxing.Tests
{
	public class LoggingTests
	{
		public LoggingTests()
		{
			TestEnv.Initialize();
		}

		/// <summary>
		/// Sorted by name. NewSessionArchivesThePreviousLog expects the archive it just wrote to
		/// sort last.
		/// </summary>
		private static string[] LogFiles()
		{
			return Directory.GetFiles(WorkingFolders.FaxLogFolder, "NgFaxMachine-Trace-*.log").OrderBy(f => f).ToArray();
		}

		[Fact]
		public void NewSessionArchivesThePreviousLog()
		{
			Logger.Log(MethodBase.GetCurrentMethod(), "before the new session");
			int before = LogFiles().Length;
			// Starting a session must move the current content into exactly one new archived file.
			// The live log must start fresh with the new-instance banner.
			LogFile.Instance().BeginNewLoggingSession();

			Assert.Equal(before + 1, LogFiles().Length);
			Assert.Contains("before the new session", File.ReadAllText(LogFiles().Last()));
			string current = LogFile.Instance().ReadLog();
			Assert.Contains("NEW SERVICE INSTANCE", current);
			Assert.DoesNotContain("before the new session", current);
		}

		[Fact]
		public void LogIsRotatedPastItsMaximumSize()
		{
			int before = LogFiles().Length;
			// A limit of 1 makes the next writes push the log past its maximum. The loop stops as
			// soon as a new file appears, or after 20 writes. The finally block restores 500 so
			// later tests in the same process keep the normal limit.
			ServerParams.LogFileSize = 1;
			try
			{
				for (int i = 0; i < 20 && LogFiles().Length == before; i++)
				{
					Logger.Log(MethodBase.GetCurrentMethod(), "filling the log {0}", new string('x', 100));
				}
			}
			finally
			{
				ServerParams.LogFileSize = 500;
			}
			Assert.Equal(before + 1, LogFiles().Length);
			// After rotation the live file holds only a fresh header and a few lines, and that
			// header names the service version.
			Assert.True(new FileInfo(LogFile.Instance().Filename).Length < 1000);
			Assert.Contains("GalraNo Faxing Service v", LogFile.Instance().ReadLog());
		}

		[Fact]
		public void LinesCarryTimeLevelAndCaller()
		{
			Logger.Key(MethodBase.GetCurrentMethod(), "key event {0}", 5);
			NgDiags.Debug(MethodBase.GetCurrentMethod(), "debug detail");
			string[] lines = File.ReadAllLines(LogFile.Instance().Filename);

			// The second-to-last line is the key entry: date, time with milliseconds, the *KEY*
			// tag and the formatted message, with no caller. The debug line after it adds a <n:n>
			// pair and the full caller name before "=>>:".
			Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \*KEY\*  key event 5$"), lines[lines.Length - 2]);
			Assert.Matches(new Regex(@"^\S+ \S+ \*DBG\*  <\d+:\d+>  GalraNo\.Faxing\.Tests\.LoggingTests\.LinesCarryTimeLevelAndCaller =>>: debug detail$"), lines.Last());
		}

		[Fact]
		public void ExceptionsReachTheEventLog()
		{
			string message = "event log check " + Guid.NewGuid();
			WindowsEventLogging.LogException(new InvalidOperationException(message));

			// The variable has the form "local:<folder>". Stripping the prefix gives the folder
			// the event log writes to, which is then searched for a file holding the unique
			// message.
			string store = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
			Assert.Contains(Directory.GetFiles(store, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(message));
		}
	}

	public class MailTests
	{
		public MailTests()
		{
			TestEnv.Initialize();
		}

		[Fact]
		public void TextIsSentThroughTheSmtpDialogue()
		{
			// Counting starts after the commands captured by earlier tests. Six commands are
			// expected: HELO, MAIL FROM, one RCPT TO for each of the two addresses split at ';',
			// DATA and QUIT.
			int start = TestEnv.Smtp.Commands.Count;
			MailSender.SendText("fax@localhost", "admin@localhost;ops@localhost", "Test subject", "line one\nline two");

			Assert.True(TestEnv.WaitFor(() => TestEnv.Smtp.Commands.Count >= start + 6, 5));
			string[] commands = TestEnv.Smtp.Commands.Skip(start).ToArray();
			Assert.StartsWith("HELO ", commands[0]);
			Assert.Equal(new[] { "MAIL FROM:fax@localhost", "RCPT TO:admin@localhost", "RCPT TO:ops@localhost", "DATA", "QUIT" }, commands.Skip(1).Take(5));
			string message = TestEnv.Smtp.MessagesWith("Test subject").Single();
			// The To header keeps the original semicolon-joined list. Line endings are normalised
			// before the body is compared.
			Assert.Contains("To: admin@localhost;ops@localhost", message);
			Assert.Contains("line one\nline two", message.Replace("\r\n", "\n"));
		}

		[Fact]
		public void FaxStatusMailTellsDeliveryOrFailure()
		{
			FaxJob failed = Faxes.Job("tif", "5551234567");
			failed.UpdateStatus(FaxStatus.deliver_failure, "Bad fax number", "9");
			MailSender.NotifyFaxStatus(failed);
			FaxJob delivered = Faxes.Job("tif", "5551234567");
			delivered.UpdateStatus(FaxStatus.delivered, "ok", "10");
			MailSender.NotifyFaxStatus(delivered);

			// The failure notice goes to the admin address and states the reason. The success
			// notice carries the server reference passed to UpdateStatus as its third argument.
			Assert.True(TestEnv.WaitFor(() => TestEnv.Smtp.MessagesWith(delivered.FMIFileInfo.NgFaxId).Count == 1, 5));
			string failure = TestEnv.Smtp.MessagesWith(failed.FMIFileInfo.NgFaxId).Single();
			Assert.Contains("Subject: FAILED FAX: from \"Front desk\" to \"Dr Smith\"", failure);
			Assert.Contains("To: " + ServerParams.AdminEmail, failure);
			Assert.Contains("Failure Reason:  Bad fax number", failure);
			Assert.Contains("WAS NOT DELIVERED.", failure);
			string success = TestEnv.Smtp.MessagesWith(delivered.FMIFileInfo.NgFaxId).Single();
			Assert.Contains("Subject: SUCCESSFUL FAX", success);
			Assert.Contains("Server RefID:  10", success);
			Assert.Contains("WAS DELIVERED SUCCESSFULLY.", success);
		}

		[Fact]
		public void SimMailSendsNothing()
		{
			FaxJob job = Faxes.Job("tif", "5551234567");
			job.UpdateStatus(FaxStatus.delivered, "ok", "11");
			// With SimMail set, NotifyFaxStatus must send nothing. The half-second sleep gives any
			// mail time to arrive before its absence is checked.
			TestEnv.WithAppSetting("SimMail", "true", () => MailSender.NotifyFaxStatus(job));
			System.Threading.Thread.Sleep(500);
			Assert.Empty(TestEnv.Smtp.MessagesWith(job.FMIFileInfo.NgFaxId));
		}
	}
}
