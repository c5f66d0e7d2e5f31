using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
	public class FaxMachine : IDisposable
	{
		private Process m_process;
		private FaxProviderVM m_faxProvider;
		private ItemStatus m_status = new ItemStatus();
		private int m_index;
		private int m_port;
		private bool m_bIsMachineDeactivated = true;
		
		/// <summary>
		/// A TCP client channel can be registered only once per AppDomain; a static constructor
		/// runs exactly once.
		/// </summary>
		static FaxMachine()
		{
			// only need to register channels once per application domain
			ChannelServices.RegisterChannel( new TcpChannel(), false);
		}

		public int Index { get	{ return m_index;	} }
		public int Port { get { return m_port; } }
		public static string FaxEngineApp	{ get { return "GalraNo.Faxing.FaxEngine"; } }
		public bool IsMachineDeactivated { get { return m_bIsMachineDeactivated; } }

		public int PID { get { return m_process.Id; } }

		public bool IsProviderReady { get { return m_faxProvider!= null && m_faxProvider.IsProviderready() == true; } }

		/// <summary>
		/// Starts one fax engine process on the given port and binds a remoting proxy to it. Throws
		/// if the process does not go idle within 45000 ms.
		/// </summary>
		public FaxMachine( int index, int port)
		{
			string sNgFaxId = System.Guid.NewGuid().ToString();
			// Create a remote instance of the fax engine app 
			m_index = index;
			m_port = port;

			m_process = new Process();
			m_process.StartInfo.FileName = AppParams.AppDir + FaxEngineApp + ".exe";
			// The provider name is quoted because it contains spaces and commas; the trailing GUID
			// is a fresh id for each process.
			m_process.StartInfo.Arguments = String.Format( @"{0} {1} {2} ""{3}"" {4}",
				ServerParams.HttpPort, index, port, MachineManager.ProviderName, sNgFaxId
				);
			m_process.EnableRaisingEvents = true;
			// Subscribed before Start so that an early exit still triggers a respawn.
			m_process.Exited += new EventHandler(m_process_Exited);
			
			NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Start Machine #{0} -- Port {1}  ", index, port);
			m_process.Start();
			// Mono's WaitForInputIdle returns at once, so on Unix the engine counts as idle once its
			// port accepts a connection.
			bool idle = Environment.OSVersion.Platform == PlatformID.Unix ? WaitForPort(port, 45000) : m_process.WaitForInputIdle(45000);
			if (!idle) // wait for up to 45 seconds
			{
				// The engine that did not come up is stopped and released before the failure is
				// reported.
				if (!m_process.HasExited)
					m_process.Kill();
				m_process.Dispose();
				throw new Exception(
					String.Format(
						"Creating fax process #{0} at port {1} failed. Timed out after 30 seconds.", index, port)
					);
			}

			NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Remote provider for Machine #{0} at port {1}  PID:{2} is idle.", 
				index, port, m_process.Id);
			// Cleared only after the engine is idle; the field starts true, so a machine whose
			// start failed counts as deactivated.
			m_bIsMachineDeactivated = false;

			m_faxProvider = (FaxProviderVM) Activator.GetObject( typeof(FaxProviderVM), 
				String.Format( "tcp://localhost:{0}/GalraNo.Faxing.FaxEngine/FaxProvider", port)
			);

			NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Remote provider created for Machine #{0} at port {1}  PID:{2}", 
				index, port, m_process.Id);
		}
		
		private bool WaitForPort(int port, int timeout)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < timeout && !m_process.HasExited)
			{
				try
				{
					using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient("localhost", port))
					{
						return true;
					}
				}
				catch (System.Net.Sockets.SocketException)
				{
					System.Threading.Thread.Sleep(200);
				}
			}
			return false;
		}

		public void SendFax( FaxJob job)
		{
			const string REMOTE_CALL_FORMAT = @"... {0} fax [{1}] by machine #{2} PID:{3} ...";
			// One shared m_status buffer is reused for every call, so calls on the same machine
			// must be serialized.
			lock (this)
			{
				try
				{
					Logger.Internal( MethodInfo.GetCurrentMethod(), REMOTE_CALL_FORMAT,
						job.RetryTimes > 0 ? "Resend failed" : "Send pending",
						job.FMIFileInfo.NgFaxId,
						m_index, m_process.Id);

					m_status.ConvertFrom(job);
					// this is where remoting takes place
					m_faxProvider.SubmitFax(new SentItem(job), ref m_status);
					// Populate our job with result, which should have
					// tif/fax files previously unknown
					m_status.ConvertTo(job);
				}
				catch (ApplicationException ex)
				{
					// The exception was logged in the fax engine. We just record it as success|failed in Job
					NgDiags.Debug( MethodInfo.GetCurrentMethod(), ex.GetType().FullName + " Stop Unwinding stack ");
					FaxErrors.HandleAppErr( ex, job );
				}
				catch (Exception e)
				{
					NgDiags.Debug( MethodInfo.GetCurrentMethod(), e.GetType().FullName + " -- Unwinding stack " );
					throw;
				}
			}
		}

		/// <summary>
		/// Returns fax status
		/// </summary>
		/// <param name="job"></param>
		/// <returns>TRUE if fax is completed</returns>
		public bool CheckStatus(FaxJob job)
		{
			// True means the fax is finished. Every error path also returns true and marks the job
			// fatal, so polling stops.
			bool bStatus = true;
			lock (this)
			{
				if (job == null)
				{
					throw new ArgumentNullException("job");
				}

				try
				{
					m_status.ConvertFrom(job);
					bStatus = m_faxProvider.GetFaxStatus(ref m_status);
					// Populate our job with returned status
					m_status.ConvertTo(job);
				}
				catch (ApplicationException ex )
				{
					NgDiags.Debug( MethodInfo.GetCurrentMethod(), ex.GetType().FullName + " -- Stop Unwinding stack " );
					FaxErrors.HandleAppErr(ex, job );

					// If the provider errors it sets it taskstatus to set, We'll set the status to fatal
					// and point to the tiff file, if the file is not found on check fax below then we'll
					// Sent the complete status to failed
					bStatus = true;	// returning true checks to see if the file is done being modified
					job.UpdateStatus( FaxStatus.fatal, ex.Message);
				}
				catch (Exception e)
				{
					NgDiags.Debug( MethodInfo.GetCurrentMethod(), e.GetType().FullName + " -- Stop Unwinding stack " );
					job.UpdateStatus(GalraNo.Faxing.FaxInterface.FaxStatus.fatal, e.Message);
					bStatus = true;	// returning true checks to see if the file is done being modified
				}
			}
			return bStatus;
		}

		/// <summary>
		/// Handles respwaning the process if it is terminated unexpectedly.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void m_process_Exited(object sender, EventArgs args)
		{
			Logger.Internal( MethodInfo.GetCurrentMethod(), "Machine#{0} PID:{1} -- Process has terminated", 
				m_index, m_process.Id );
			m_bIsMachineDeactivated = true;
			// FYI -- By recycling our port, we only work with up to max 
			// concurrent machines (server alerting limit, max open sockets, etc.) This can make it difficult to test restart capability
			MachineManager.Instance().ReleasePort(m_port);
			MachineManager.Instance().AddMachine(m_index);
		}

		public void Dispose()
		{
			if (m_process == null) return;
			// FMI may have shut it down, asyncronously
			NgDiags.Debug( MethodInfo.GetCurrentMethod(), "Machine#{0} PID:{1} -- Cleanup", m_index, m_process.Id);
		
			try
			{
				if (!m_process.HasExited)
				{
					// Asks the provider to stop before the process is killed; the process is
					// killed even when that fails, and any failure lands in the catch and is logged.
					try
					{
						m_faxProvider.StopProvider();
						if( m_process.Responding )
							m_process.CloseMainWindow();
					}
					finally
					{
						m_process.Kill();
					}
					Logger.Internal(MethodInfo.GetCurrentMethod(), 
						"Machine #{0} port:{1} PID:{2} is NOW stopped...",
						this.Index, this.Port, m_process.Id);
				}
				else
				{
					Logger.Internal(MethodInfo.GetCurrentMethod(), 
						"Machine#{0} port:{1} PID:{2} -- has ALREADY terminated",
						m_index, this.Port, m_process.Id);
				}
			}
			catch(Exception e)
			{
				Logger.Error(MethodInfo.GetCurrentMethod(), 
					"Machine #{0} port:{1} PID:{2} -- Error during shutdown---> {3}",
					Index, Port, m_process.Id, e.Message);
				FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
			}
			finally
			{
				m_process.Dispose();
			}
		}
	}
}
