/*
 * Client side of the service's remote status object: it registers an HTTP channel once per
 * process, builds a proxy to ServerStatus on the loopback address and given port, and forwards
 * each call to it. When no proxy exists, the void methods do nothing and the string methods return
 * "Service not running".
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;

namespace GalraNo.Faxing.FaxInterface
{
	public class ServerStatusProxy
	{
		/// <summary>
		/// Static so that every proxy in the process shares the flag, since the channel can be
		/// registered only once per process.
		/// </summary>
		private static bool bRegistered;
		private ServerStatus _remoteObj;

		public ServerStatusProxy(int httpPort)
		{
			// ensure channel registration
			RegisterHttpChannel();

			// Create an instance of remote object
			_remoteObj = CreateProxyObject(httpPort);
		}

		public void RecordMachineFailure(int svrPort, string errMsg)
		{
			if(_remoteObj != null)
				_remoteObj.RecordMachineFailure(svrPort, errMsg);
		}

		public void MoveFilesByName(string srcPath, string destPath, string name)
		{
			if(_remoteObj != null)
				_remoteObj.MoveFilesByName(srcPath, destPath, name);
		}
        
		public void DeleteFaxStatusRecord(string jobID)
		{
			if(_remoteObj != null)
				_remoteObj.DeleteFaxStatusRecord(jobID);
		}

		public string GetDBConnectionStatus()
		{
			if(_remoteObj != null)
				return _remoteObj.GetDBConnectionStatus();
			else
				return "Service not running";
		}

		public string GetDBConnectionStatusDetails()
		{
			if(_remoteObj != null)
				return _remoteObj.GetDBConnectionStatusDetails();
			else
				return "Service not running";
		}

		private ServerStatusProxy() {}

		private static void RegisterHttpChannel()
		{
			if (!bRegistered)
			{
				ChannelServices.RegisterChannel(new HttpChannel(), false);
				bRegistered = true;
			}
		}

		/// <summary>
		/// GetObject builds the proxy without contacting the server, so the first method call is
		/// what actually reaches the service.
		/// </summary>
		private ServerStatus CreateProxyObject(int httpPort)
		{
			// Must match the loopback address, port, ApplicationName and object URI used in
			// ServerAgent.Initialize.
			return (ServerStatus)Activator.GetObject(typeof(ServerStatus),
				string.Format("http://{0}:{1}/GalraNo.Faxing.FaxService/ServerStatus", System.Net.IPAddress.Loopback, httpPort));
		}

	}
}
