/*
 * Runs a minimal SMTP exchange on a loopback port, serving one client at a time on a background
 * thread. It keeps each DATA body and every command line. Writes to both lists take the lock on
 * m_messages, and Messages hands out a copy, so callers can read it while the thread appends.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GalraNo.Faxing.Tests
{
	/// <summary>
	/// An SMTP server on localhost that keeps the messages it is given.
	/// </summary>
	public class SmtpListener
	{
		private TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
		private List<string> m_messages = new List<string>();
		public List<string> Commands = new List<string>();

		public SmtpListener()
		{
			m_listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}

		public int Port
		{
			// Port 0 let the system pick the port, so the real one is read from the endpoint after
			// Start.
			get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
		}

		public List<string> Messages
		{
			get { lock (m_messages) return new List<string>(m_messages); }
		}

		/// <summary>The messages whose text holds the given string.</summary>
		public List<string> MessagesWith(string text)
		{
			return Messages.FindAll(m => m.Contains(text));
		}

		/// <summary>Reads one line and tells whether it ended in CR LF; null at the end of the stream.</summary>
		private static string ReadLine(Stream stream, out bool crlf)
		{
			List<byte> bytes = new List<byte>();
			int b;
			while ((b = stream.ReadByte()) != -1 && b != '\n')
			{
				bytes.Add((byte)b);
			}
			// For "HELO x\r\n" this yields "HELO x" with crlf true. A bare "\n" gives crlf false.
			// Bytes left with no newline at the end of the stream still come back as a last line.
			crlf = b == '\n' && bytes.Count > 0 && bytes[bytes.Count - 1] == '\r';
			if (b == -1 && bytes.Count == 0) return null;
			if (crlf) bytes.RemoveAt(bytes.Count - 1);
			return Encoding.ASCII.GetString(bytes.ToArray());
		}

		private void Serve()
		{
			while (true)
			{
				using (TcpClient client = m_listener.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				{
					StreamWriter writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
					writer.WriteLine("220 localhost ready");
					string line;
					bool crlf;
					while ((line = ReadLine(stream, out crlf)) != null)
					{
						lock (m_messages) Commands.Add(line);
						if (!crlf)
						{
							writer.WriteLine("500 command line must end in CR LF");
							continue;
						}
						// Only the first four characters are compared, upper-cased, so "data"
						// matches. Shorter lines are compared whole and get 250.
						string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
						if (verb == "DATA")
						{
							writer.WriteLine("354 end with .");
							StringBuilder message = new StringBuilder();
							// Body lines are gathered until a lone dot, without checking their
							// line endings, and the dot line is not kept.
							while ((line = ReadLine(stream, out crlf)) != null && line != ".")
							{
								message.AppendLine(line);
							}
							lock (m_messages) m_messages.Add(message.ToString());
							writer.WriteLine("250 queued");
						}
						else if (verb == "QUIT")
						{
							writer.WriteLine("221 bye");
							break;
						}
						else
						{
							writer.WriteLine("250 ok");
						}
					}
				}
			}
		}
	}
}
