using System;
using System.Collections;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// Static only. It sets up the remoting host for ServerStatus.
	/// </summary>
	public class ServerAgent
	{
		/// <summary>
		/// Registers remote objects
		/// </summary>
		public static void Initialize()
		{
			try
			{
				MethodBase mb = MethodBase.GetCurrentMethod();
				Logger.Log(mb, "Remoting server running at HTTP port {0}", ServerParams.HttpPort);

				// Register an HTTP Channel
				IDictionary channelProperties = new Hashtable();
				channelProperties["port"] = ServerParams.HttpPort;
				// Bound to loopback, so only processes on this machine can reach the channel.
				channelProperties["bindTo"] = IPAddress.Loopback.ToString();
				ChannelServices.RegisterChannel(new HttpChannel(channelProperties, null, null), false);

				// register application path
				RemotingConfiguration.ApplicationName = "GalraNo.Faxing.FaxService";
				// With ApplicationName this yields /GalraNo.Faxing.FaxService/ServerStatus, the
				// URL ServerStatusProxy builds. Singleton mode means one ServerStatus instance
				// serves every call.
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(ServerStatus), "ServerStatus", WellKnownObjectMode.Singleton);
			}
			catch(Exception e)
			{
				// Failures are logged, not rethrown, so the service keeps running without
				// remoting.
				FaxErrors.PublishException(e, MethodBase.GetCurrentMethod());
			}
		}
		private ServerAgent(){}
	}
}
