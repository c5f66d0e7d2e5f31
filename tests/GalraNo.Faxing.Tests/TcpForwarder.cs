/*
 * Relays each connection accepted on its own loopback port to a new connection to the target port.
 * Two threads per pair copy bytes each way. Cut stops listening and closes every relayed socket at
 * once, which breaks every live link. Open can then listen on the same port again.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GalraNo.Faxing.Tests
{
	/// <summary>
	/// Passes connections on a local port through to another local port, until it is cut.
	/// </summary>
	public class TcpForwarder
	{
		private readonly int m_target;
		private readonly List<TcpClient> m_clients = new List<TcpClient>();
		private TcpListener m_listener;

		public TcpForwarder(int target)
		{
			m_target = target;
			Port = TestEnv.FreePort();
		}

		public int Port { get; private set; }

		public void Open()
		{
			m_listener = new TcpListener(IPAddress.Loopback, Port);
			m_listener.Start();
			// The accept loop keeps the listener it started with. Stop in Cut ends that loop
			// through a SocketException, even if a later Open replaces the field.
			TcpListener listener = m_listener;
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						TcpClient client = listener.AcceptTcpClient();
						TcpClient server = new TcpClient("localhost", m_target);
						lock (m_clients) m_clients.AddRange(new[] { client, server });
						Pump(client, server);
						Pump(server, client);
					}
				}
				catch (SocketException)
				{
				}
			}) { IsBackground = true }.Start();
		}

		/// <summary>Stops listening and drops every connection passed through.</summary>
		public void Cut()
		{
			m_listener.Stop();
			lock (m_clients)
			{
				foreach (TcpClient c in m_clients) c.Close();
				m_clients.Clear();
			}
		}

		private static void Pump(TcpClient from, TcpClient to)
		{
			new Thread(() =>
			{
				byte[] buffer = new byte[8192];
				try
				{
					int n;
					while ((n = from.GetStream().Read(buffer, 0, buffer.Length)) > 0)
					{
						to.GetStream().Write(buffer, 0, n);
					}
				}
				catch (System.Exception)
				{
				}
				// When either side ends or fails, both sockets close, which also ends the read of
				// the opposite pump.
				from.Close();
				to.Close();
			}) { IsBackground = true }.Start();
		}
	}
}
