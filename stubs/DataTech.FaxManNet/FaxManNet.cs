// Stand-in for the FaxMan fax library (DataTech.FaxManNet). The FaxMan server drives fax modems
// and is not rebuilt: its failed, completed and received logs are the files Failed.log,
// Completed.log and Received.log in the folder FaxManServer beside this assembly, one fax a line:
// "FaxId,SendDateTime,SentDateTime" (dates as yyyy-MM-dd HH:mm:ss). Server settings are kept in
// the file Server.ini of that folder. A log enumerates as a snapshot, so faxes can be deleted
// while it is walked.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace DataTech.FaxManNet
{
	public enum FaxResolution { Standard = 0, Fine = 1, SuperFine = 2 }

	public class Fax
	{
		public int FaxId { get; internal set; }
		public DateTime SendDateTime { get; internal set; }
		public DateTime SentDateTime { get; internal set; }
	}

	public class FaxServer
	{
		private string m_settings;

		internal FaxServer(string folder)
		{
			m_settings = Path.Combine(folder, "Server.ini");
		}

		public bool AutoShutdown
		{
			get { return Get("AutoShutdown"); }
			set { Set("AutoShutdown", value); }
		}

		public bool AutoReceive
		{
			get { return Get("AutoReceive"); }
			set { Set("AutoReceive", value); }
		}

		private bool Get(string name)
		{
			if (!File.Exists(m_settings)) return true;
			foreach (string line in File.ReadAllLines(m_settings))
			{
				if (line.StartsWith(name + "=")) return bool.Parse(line.Substring(name.Length + 1));
			}
			return true;
		}

		private void Set(string name, bool value)
		{
			List<string> lines = new List<string>(File.Exists(m_settings) ? File.ReadAllLines(m_settings) : new string[0]);
			lines.RemoveAll(l => l.StartsWith(name + "="));
			lines.Add(name + "=" + value);
			File.WriteAllLines(m_settings, lines.ToArray());
		}
	}

	public class FaxMan : IDisposable
	{
		private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
		private static readonly string[] Logs = { "Failed.log", "Completed.log", "Received.log" };

		private string m_folder;
		private FaxServer m_server;

		public FaxMan()
		{
			m_folder = Path.Combine(Path.GetDirectoryName(typeof(FaxMan).Assembly.Location), "FaxManServer");
			Directory.CreateDirectory(m_folder);
			m_server = new FaxServer(m_folder);
		}

		public FaxServer Server { get { return m_server; } }

		public IEnumerable<Fax> FailedLog { get { return Read(Logs[0]); } }
		public IEnumerable<Fax> CompletedLog { get { return Read(Logs[1]); } }
		public IEnumerable<Fax> ReceivedLog { get { return Read(Logs[2]); } }

		private List<Fax> Read(string log)
		{
			List<Fax> faxes = new List<Fax>();
			string file = Path.Combine(m_folder, log);
			if (!File.Exists(file)) return faxes;
			foreach (string line in File.ReadAllLines(file))
			{
				string[] parts = line.Split(',');
				if (parts.Length < 3) continue;
				faxes.Add(new Fax
				{
					FaxId = int.Parse(parts[0]),
					SendDateTime = DateTime.ParseExact(parts[1].Trim(), DateFormat, CultureInfo.InvariantCulture),
					SentDateTime = DateTime.ParseExact(parts[2].Trim(), DateFormat, CultureInfo.InvariantCulture)
				});
			}
			return faxes;
		}

		/// <summary>Removes the fax from whichever log holds it.</summary>
		public void DeleteFax(int faxId)
		{
			foreach (string log in Logs)
			{
				string file = Path.Combine(m_folder, log);
				if (!File.Exists(file)) continue;
				List<string> lines = new List<string>(File.ReadAllLines(file));
				if (lines.RemoveAll(l => l.Split(',')[0].Trim() == faxId.ToString()) > 0)
				{
					File.WriteAllLines(file, lines.ToArray());
				}
			}
		}

		public void ShutdownServer()
		{
		}

		public void Dispose()
		{
		}
	}
}
