// Stand-in for RightFax's COM API (RFCOMAPILib). The RightFax server drives telephony devices
// and is not rebuilt here: each server is a folder, RightFaxServers/<ServerName> beside this
// assembly, shared by every process that opens the same ServerName. Its file "accounts" holds
// one "user=password" line per account. Each sent fax is a folder faxes/<handle> holding
// fax.txt (what was sent) and copies of its attachments; a file named "deleted" in that folder
// marks the fax deleted on the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace RFCOMAPILib
{
	public enum BoolType { False = 0, True = 1 }

	public enum CommunicationProtocolType { cpNamedPipes = 1, cpTCPIP = 2, cpSPX = 3 }

	public enum CreateObjectType { coFax = 1 }

	public enum FaxStatusType
	{
		cmFaxNone = 0,
		cmFaxSendInProgress = 1,
		cmFaxReceiveInProgress = 2,
		cmFaxStatusAck = 3,
		cmFaxStatusNotAck = 4,
		cmFaxReceiveSuccess = 5
	}

	public enum FaxErrorCodeType { cmFaxOk = 0, cmFaxErrBadNumber = 1 }

	public class ServerInfo
	{
		private static BoolType s_pdfModuleLicensed = BoolType.False;

		/// <summary>The PDF module is a licensed option: unlicensed unless a test sets it.</summary>
		public BoolType IsPDFModuleLicensed
		{
			get { return s_pdfModuleLicensed; }
		}

		public static void SetPDFModuleLicensed(BoolType licensed)
		{
			s_pdfModuleLicensed = licensed;
		}
	}

	public class FaxServerClass
	{
		private const int ERR_UNKNOWN_USER = -2147211601;
		private const int ERR_WRONG_PASSWORD = -2147211602;

		private bool m_open;

		/// <summary>
		/// Version is a fixed text in this stub, unlike RightFax, which reports the version of the
		/// server it is connected to.
		/// </summary>
		public string Version { get { return "stand-in"; } }
		public string ServerName { get; set; }
		public BoolType UseNTAuthentication { get; set; }
		public string AuthorizationUserID { get; set; }
		public string AuthorizationUserPassword { get; set; }
		/// <summary>
		/// Protocol is stored but never read here, whereas RightFax uses it to choose how the
		/// client reaches the server.
		/// </summary>
		public CommunicationProtocolType Protocol { get; set; }
		public ServerInfo ServerInfo { get { return new ServerInfo(); } }

		internal string Folder
		{
			get
			{
				return Path.Combine(Path.GetDirectoryName(typeof(FaxServerClass).Assembly.Location),
					"RightFaxServers", ServerName ?? string.Empty);
			}
		}

		public void OpenServer()
		{
			if (string.IsNullOrEmpty(ServerName) || !Directory.Exists(Folder))
			{
				throw new COMException("RightFax server " + ServerName + " not found");
			}
			// With NT authentication this stub checks no credentials at all, whereas RightFax
			// authenticates the Windows user.
			if (UseNTAuthentication != BoolType.True)
			{
				Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
				string file = Path.Combine(Folder, "accounts");
				if (File.Exists(file))
				{
					foreach (string line in File.ReadAllLines(file))
					{
						int eq = line.IndexOf('=');
						if (eq > 0) accounts[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
					}
				}
				string password;
				if (AuthorizationUserID == null || !accounts.TryGetValue(AuthorizationUserID, out password))
				{
					throw new COMException("Unknown user " + AuthorizationUserID, ERR_UNKNOWN_USER);
				}
				if (password != (AuthorizationUserPassword ?? string.Empty))
				{
					throw new COMException("Wrong password for " + AuthorizationUserID, ERR_WRONG_PASSWORD);
				}
			}
			m_open = true;
		}

		public void CloseServer()
		{
			m_open = false;
		}

		private void CheckOpen()
		{
			if (!m_open) throw new COMException("RightFax server is not open");
		}

		public object get_CreateObject(CreateObjectType type)
		{
			CheckOpen();
			return new Fax(this);
		}

		public Fax get_Fax(int handle)
		{
			CheckOpen();
			string folder = Fax.FolderOf(Folder, handle);
			if (!Directory.Exists(folder))
			{
				throw new COMException("Fax " + handle + " not found");
			}
			return Fax.Read(this, folder, handle);
		}

		/// <summary>Gives the next handle of this server, under a lock file shared by processes.</summary>
		internal int NextHandle()
		{
			string counter = Path.Combine(Folder, "next-handle");
			for (int attempt = 0; ; attempt++)
			{
				try
				{
					using (FileStream fs = new FileStream(counter, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
					{
						StreamReader reader = new StreamReader(fs);
						int handle;
						if (!int.TryParse(reader.ReadToEnd().Trim(), out handle)) handle = 1;
						fs.SetLength(0);
						StreamWriter writer = new StreamWriter(fs);
						writer.Write((handle + 1).ToString());
						writer.Flush();
						return handle;
					}
				}
				catch (IOException)
				{
					if (attempt > 100) throw;
					Thread.Sleep(20);
				}
			}
		}
	}

	public class Attachments
	{
		private List<string> m_files = new List<string>();

		internal List<string> Files { get { return m_files; } }

		/// <summary>
		/// deleteAfterSend is ignored in this stub: the source file is only copied at Send and
		/// never deleted, unlike RightFax, which removes it after sending when asked.
		/// </summary>
		public void Add(string file, BoolType deleteAfterSend)
		{
			if (!File.Exists(file)) throw new COMException("Attachment " + file + " not found");
			m_files.Add(file);
		}
	}

	public class Fax
	{
		private FaxServerClass m_server;
		private Dictionary<int, string> m_notes = new Dictionary<int, string>();
		private Attachments m_attachments = new Attachments();

		internal Fax(FaxServerClass server)
		{
			m_server = server;
			FCSFilename = string.Empty;
			OriginalFCSFilename = string.Empty;
			FaxStatus = FaxStatusType.cmFaxNone;
			FaxErrorCode = FaxErrorCodeType.cmFaxOk;
			IsDeleted = BoolType.False;
		}

		public int Handle { get; private set; }
		public Attachments Attachments { get { return m_attachments; } }
		public string ToName { get; set; }
		public string ToFaxNumber { get; set; }
		public string ToCompany { get; set; }
		public string FromName { get; set; }
		public string FromFaxNumber { get; set; }
		public string FromVoiceNumber { get; set; }
		public string UserComments { get; set; }
		public string FCSFilename { get; set; }
		public string OriginalFCSFilename { get; private set; }
		public BoolType HasCoversheet { get; set; }
		public FaxStatusType FaxStatus { get; private set; }
		public FaxErrorCodeType FaxErrorCode { get; private set; }
		public string StatusDescription { get; private set; }
		public BoolType IsDeleted { get; private set; }

		public void set_CoverSheetNotes(int line, string text)
		{
			m_notes[line] = text;
		}

		internal static string FolderOf(string serverFolder, int handle)
		{
			return Path.Combine(serverFolder, "faxes", handle.ToString());
		}

		/// <summary>Records the fax on the server and copies its attachments there.</summary>
		public void Send()
		{
			Handle = m_server.NextHandle();
			string folder = FolderOf(m_server.Folder, Handle);
			Directory.CreateDirectory(folder);
			List<string> lines = new List<string>
			{
				"ToName=" + ToName, "ToFaxNumber=" + ToFaxNumber, "ToCompany=" + ToCompany,
				"FromName=" + FromName, "FromFaxNumber=" + FromFaxNumber, "FromVoiceNumber=" + FromVoiceNumber,
				"UserComments=" + UserComments, "FCSFilename=" + FCSFilename, "HasCoversheet=" + HasCoversheet
			};
			List<int> noteLines = new List<int>(m_notes.Keys);
			noteLines.Sort();
			foreach (int n in noteLines) lines.Add("CoverSheetNotes" + n + "=" + m_notes[n]);
			foreach (string file in m_attachments.Files)
			{
				string name = Path.GetFileName(file);
				File.Copy(file, Path.Combine(folder, name), true);
				lines.Add("Attachment=" + name);
			}
			File.WriteAllLines(Path.Combine(folder, "fax.txt"), lines.ToArray());
			FaxStatus = FaxStatusType.cmFaxSendInProgress;
		}

		/// <summary>
		/// Reads a sent fax back: a number with a digit is dialled and acknowledged, one without
		/// cannot be dialled and ends not acknowledged.
		/// </summary>
		internal static Fax Read(FaxServerClass server, string folder, int handle)
		{
			Fax fax = new Fax(server);
			fax.Handle = handle;
			foreach (string line in File.ReadAllLines(Path.Combine(folder, "fax.txt")))
			{
				int eq = line.IndexOf('=');
				string value = line.Substring(eq + 1);
				switch (line.Substring(0, eq))
				{
					case "ToName": fax.ToName = value; break;
					case "ToFaxNumber": fax.ToFaxNumber = value; break;
					case "ToCompany": fax.ToCompany = value; break;
					case "FromName": fax.FromName = value; break;
					case "UserComments": fax.UserComments = value; break;
				}
			}
			// Here the status comes from the number alone, at read time, whereas RightFax reports
			// the outcome of the actual transmission.
			bool dialable = (fax.ToFaxNumber ?? string.Empty).IndexOfAny("0123456789".ToCharArray()) >= 0;
			fax.FaxStatus = dialable ? FaxStatusType.cmFaxStatusAck : FaxStatusType.cmFaxStatusNotAck;
			fax.FaxErrorCode = dialable ? FaxErrorCodeType.cmFaxOk : FaxErrorCodeType.cmFaxErrBadNumber;
			fax.StatusDescription = dialable ? "Fax sent" : "Bad fax number";
			fax.IsDeleted = File.Exists(Path.Combine(folder, "deleted")) ? BoolType.True : BoolType.False;
			return fax;
		}
	}
}
