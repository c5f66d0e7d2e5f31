/*
 * Remotely callable object, hosted by the fax service, whose methods log a machine start failure,
 * move files, delete a fax status record and report the database connectivity of the configured
 * fax queues. Because it derives from MarshalByRefObject, remote callers get a proxy, so each
 * method runs in the service process against that process's singletons.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Text;

namespace GalraNo.Faxing.FaxInterface
{
	public class ServerStatus : MarshalByRefObject
	{
		public void RecordMachineFailure(int svrPort, string errMsg)
		{
			MethodBase mb = MethodBase.GetCurrentMethod();
			Logger.Error(mb, "Machine startup failure -- Port:{0}  {1}", svrPort, errMsg);
		}
        	
		public void MoveFilesByName(string srcPath, string destPath, string name)
		{
			FaxUtils.MoveFilesByName(srcPath, destPath, name, false);
		}
        
		public void DeleteFaxStatusRecord(string jobID)
		{
			FaxStatusDB.Instance.DeleteRecordAndSave(jobID);
		}

		public string GetDBConnectionStatus()
		{
			string status = string.Empty;

			bool anyConnected = false;
			bool anyNotConnected = false;

			foreach (FaxQueue queue in WorkingFolders.FaxQueues)
			{
				if (queue.IsDBConnected)
				{
					anyConnected = true;
				}
				else
				{
					anyNotConnected = true;
				}
			}

			// Four outcomes: a mix of connected and disconnected queues gives "some disconnected",
			// e.g. one of two connected; all connected gives "connected"; none connected gives
			// "disconnected"; no queues at all gives "queues not setup".
			if (anyNotConnected && anyConnected)
			{
				status = "some disconnected";
			}
			else if (anyConnected)
			{
				status = "connected";
			}
			else if (anyNotConnected)
			{
				status = "disconnected";
			}
			else
			{
				status = "queues not setup";
			}

			return status;
		}

		public string GetDBConnectionStatusDetails()
		{
			StringBuilder info = new StringBuilder("Fax Queues DB connection status:\n");

			foreach (FaxQueue queue in WorkingFolders.FaxQueues)
			{
				// One line per queue, naming its data source and whether it is connected.
				info.AppendFormat("{0}: {1}\n", queue.DataSource, queue.IsDBConnected ? "connected" : "not connected");
			}

			return info.ToString();
		}

	}
}
