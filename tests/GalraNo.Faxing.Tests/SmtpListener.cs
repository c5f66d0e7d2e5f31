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

		private void Serve()
		{
			while (true)
			{
				using (TcpClient client = m_listener.AcceptTcpClient())
				using (NetworkStream stream = client.GetStream())
				{
					StreamReader reader = new StreamReader(stream);
					StreamWriter writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
					writer.WriteLine("220 localhost ready");
					string line;
					while ((line = reader.ReadLine()) != null)
					{
						lock (m_messages) Commands.Add(line);
						string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
						if (verb == "DATA")
						{
							writer.WriteLine("354 end with .");
							StringBuilder message = new StringBuilder();
							while ((line = reader.ReadLine()) != null && line != ".")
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
