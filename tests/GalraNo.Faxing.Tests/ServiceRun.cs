/*
 * Runs the fax service as an installed service for a test. The constructor builds settings rooted
 * at TestEnv.Root/<name>/data/, lets the caller change them, and passes them to
 * TestEnv.MakeInstall, whose result is the installation folder Dir. Start launches mono-service
 * with a lock file in that folder and any extra environment variables. Stop, also called by
 * Dispose, sends SIGTERM to the pid in the lock file and waits for the host. The path properties
 * give the queue, the RightFax server folder, the status database and the live log that tests
 * poll.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GalraNo.Faxing.Tests
{
	/// <summary>
	/// The fax service run as a user runs it: under mono-service, from an installation folder of
	/// its own, stopped with SIGTERM.
	/// </summary>
	public class ServiceRun : IDisposable
	{
		public readonly string Dir;
		public readonly Dictionary<string, string> Settings;
		public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();
		private Process m_host;

		public ServiceRun(string name, Action<Dictionary<string, string>> configure = null)
		{
			Settings = TestEnv.Settings(TestEnv.Root + name + "/data/", "localhost");
			// Settings are changed before MakeInstall receives them.
			if (configure != null) configure(Settings);
			Dir = TestEnv.MakeInstall(name, Settings);
		}

		public string Queue { get { return Settings["FaxFolder0"]; } }
		public string RightFaxServer { get { return Path.Combine(Dir, "RightFaxServers", "localhost"); } }
		public string FaxStatusDB { get { return Settings["AppDataFolder"] + "FaxDBS/FaxStatusDB.xml"; } }
		public string Log { get { return Settings["AppDataFolder"] + "FaxLOG/NgFaxMachine-Trace-0000.log"; } }

		public bool LogSays(string text, int seconds)
		{
			// The whole log is read on each poll, so text written at any time since start counts,
			// including before this call.
			return TestEnv.WaitFor(() => File.Exists(Log) && File.ReadAllText(Log).Contains(text), seconds);
		}

		public ServiceRun Start()
		{
			ProcessStartInfo start = new ProcessStartInfo("mono-service",
				"--debug -l:" + Dir + "service.lock -d:" + Dir + " GalraNo.Faxing.FaxService.exe");
			start.UseShellExecute = false;
			start.WorkingDirectory = Dir;
			// Environment must be filled before Start; later changes do not reach the running
			// process.
			foreach (KeyValuePair<string, string> variable in Environment)
			{
				start.EnvironmentVariables[variable.Key] = variable.Value;
			}
			m_host = Process.Start(start);
			return this;
		}

		public void Stop()
		{
			if (m_host == null || m_host.HasExited) return;
			// Stop does nothing if Start was never called or the host has already exited. After
			// the signal it waits at most 30 seconds.
			string pid = File.ReadAllText(Dir + "service.lock").Trim();
			Process.Start("kill", "-TERM " + pid).WaitForExit();
			m_host.WaitForExit(30000);
		}

		/// <summary>The command lines of the running processes started from this installation.</summary>
		public List<string> Processes(string program)
		{
			List<string> found = new List<string>();
			// Directories under /proc whose names start with a digit are processes. A command line
			// (NUL separators turned into spaces) must contain this installation's path plus the
			// program, so processes from other installations are ignored. Entries that vanish or
			// cannot be read during the scan are skipped.
			foreach (string proc in Directory.GetDirectories("/proc").Where(d => char.IsDigit(Path.GetFileName(d)[0])))
			{
				try
				{
					string cmd = File.ReadAllText(proc + "/cmdline").Replace('\0', ' ');
					if (cmd.Contains(Dir + program)) found.Add(cmd);
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
			return found;
		}

		public void Dispose()
		{
			Stop();
		}
	}
}
