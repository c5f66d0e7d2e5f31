/*
 * Runs one fax machine as its own process. It parses the ports from the arguments and builds a
 * hidden, minimized window. It then creates the provider from its type name, marks machine 0 as
 * master, and records a failed creation with ServerStatusProxy. Finally it publishes the provider
 * over a .NET Remoting TCP channel and pumps window messages until StopProvider closes the window.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using GalraNo.Faxing.FaxInterface;

namespace GalraNo.Faxing.FaxEngine
{
	/// <summary>
	/// One fax machine: a process that FaxMachine starts with the arguments
	/// {HttpPort} {index} {port} "{provider type name}" {guid}, publishing its provider at
	/// tcp://localhost:{port}/GalraNo.Faxing.FaxEngine/FaxProvider.
	/// </summary>
	static class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			// int.Parse throws on a missing or non-numeric argument, which ends the process before
			// anything is published.
			int httpPort = int.Parse(args[0]);
			int index = int.Parse(args[1]);
			int port = int.Parse(args[2]);

			ServerParams.Initialize(true);

			Form window = new Form();
			window.Text = "GalraNo.Faxing.FaxEngine #" + index;
			window.ShowInTaskbar = false;
			window.WindowState = FormWindowState.Minimized;

			FaxProvider provider = new FaxProvider(args[3], window);
			if (provider.IsProviderready())
			{
				// SetAsMaster is reached only when the provider was created.
				if (index == 0)
				{
					provider.SetAsMaster();
				}
			}
			else
			{
				new ServerStatusProxy(httpPort).RecordMachineFailure(port, provider.CreationError);
			}

			// The provider is published even when creation failed, so callers can still reach it
			// and learn from IsProviderready that it is not ready.
			ChannelServices.RegisterChannel(new TcpChannel(port), false);
			RemotingServices.Marshal(provider, "GalraNo.Faxing.FaxEngine/FaxProvider");

			// This keeps the process and its channel alive, and returns once the window closes.
			Application.Run(window);
		}
	}

	/// <summary>
	/// The remote face of one IFaxSvcProvider.
	/// </summary>
	public class FaxProvider : FaxProviderVM
	{
		private IFaxSvcProvider m_provider;
		private string m_creationError;
		private Form m_window;

		public FaxProvider(string providerTypeName, Form window)
		{
			m_window = window;
			try
			{
				// Type.GetType with true throws when the type is not found, and the cast throws
				// when the type is not an IFaxSvcProvider. Both are caught below and leave
				// m_provider null.
				m_provider = (IFaxSvcProvider)Activator.CreateInstance(Type.GetType(providerTypeName, true));
				m_provider.FaxProviderEvent += delegate(string message)
				{
					NgDiags.Debug(MethodBase.GetCurrentMethod(), message);
				};
			}
			catch (Exception e)
			{
				// Activator wraps an exception thrown by the constructor in a
				// TargetInvocationException, so the inner message is the useful one.
				m_creationError = string.Format("Cannot create fax provider [{0}]: {1}", providerTypeName,
					(e.InnerException ?? e).Message);
			}
		}

		public string CreationError
		{
			get { return m_creationError; }
		}

		public void SetAsMaster()
		{
			m_provider.SetAsMaster();
		}

		public override void SubmitFax(SentItem item, ref ItemStatus status)
		{
			m_provider.Send(item, ref status);
		}

		public override bool GetFaxStatus(ref ItemStatus status)
		{
			return m_provider.CheckStatus(ref status);
		}

		public override bool IsProviderready()
		{
			return m_provider != null;
		}

		public override void StopProvider()
		{
			if (m_provider != null)
			{
				m_provider.StopProvider();
			}
			// Remote calls arrive off the window's thread, so the close is posted to that thread
			// with BeginInvoke. Closing ends Application.Run and with it the process.
			m_window.BeginInvoke(new MethodInvoker(m_window.Close));
		}

		/// <summary>The provider lives as long as the process.</summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
