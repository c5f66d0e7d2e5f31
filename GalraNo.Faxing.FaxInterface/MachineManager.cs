using System;
using System.Diagnostics;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// Owns the pool of fax engine processes. Machines sit in a synchronized queue; callers dequeue
	/// one, use it, then put it back.
	/// </summary>
	public class MachineManager : IDisposable
	{
		// Singleton Instance
		private static MachineManager _Instance;

		// fax process collection
		private static Queue _machineQueue;

		// fax service
		private ServerType _faxService;

		/// <summary>
		/// Both values are read once, when the singleton is constructed.
		/// </summary>
		private readonly int PORT_BASE = ServerParams.MachineBasePort;
		private readonly int POOL_SIZE = ServerParams.MachinePoolSize;

		private bool m_bDisposed = false;
		private int _nextAvailPort = 0;
		Hashtable hashAvail = new Hashtable();

		public static MachineManager Instance()
		{
			if (_Instance == null)
			{
				_Instance = new MachineManager();
			}
			return _Instance;
		}

		public ServerType FaxService
		{
			get { return _faxService; }
			set { _faxService = value; }
		}

		public static string ProviderName
		{
			get { return GetProviderFullAssemblyName( ServerParams.FaxService.ToString()); }
		}

		/// <summary>
		/// Returns a type name qualified by its assembly, or an empty string if the provider DLL
		/// cannot be loaded. "MYFAX" in any case is mapped to the Protus provider assembly.
		/// </summary>
		public static string GetProviderFullAssemblyName( string sProvider )
		{
			string fullProvider = String.Empty;
			NgDiags.Debug(MethodInfo.GetCurrentMethod(), "GetProviderFullAssembly for " + sProvider);
			try
			{
				if( sProvider.ToUpper() == "MYFAX" )
				{
					sProvider = "Protus";
				}
				string memberName = "GalraNo.Faxing.SvcProvider." + sProvider;
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), AppDomain.CurrentDomain.BaseDirectory + "GalraNo.Faxing.SvcProvider." + sProvider + ".dll");
				Assembly assembly = Assembly.LoadFile(AppDomain.CurrentDomain.BaseDirectory + "\\GalraNo.Faxing.SvcProvider." + sProvider + ".dll");
				memberName = "GalraNo.Faxing.SvcProvider." + sProvider + 
								"." + sProvider + "Provider";
				string assemblyName = assembly.FullName;
				fullProvider = string.Format("{0}, {1}", memberName, assemblyName);
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), "GetProviderFullAssembly returns <" + fullProvider + ">");
			}
			catch( Exception ex)
			{
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), ex.Message);
			}
			return fullProvider;
		}

		private MachineManager() {}

		public void Initialize()
		{
			Logger.Log(MethodInfo.GetCurrentMethod(), "Creating faxing process pool ...");
			_faxService = ServerParams.FaxService;
			_machineQueue = Queue.Synchronized(new Queue());
			// Port allocation must restart at the base here, since GetNextAvailPort scans from
			// PORT_BASE up to _nextAvailPort.
			_nextAvailPort = PORT_BASE; // important!!!
			for (int i = 0; i < POOL_SIZE; i++)
			{
				AddMachine(i);
			}
		}

		/// <summary>
		/// Returns the first free port, reusing released ports first,
		/// otherwise increments _nextAvailPort by 1 for next call
		/// </summary>
		/// <returns>next available port</returns>
		private int GetNextAvailPort()
		{
			// hashAvail holds the ports in use. The first gap below _nextAvailPort is reused
			// before a new port is taken. Example: with base 9000, ports 9000 to 9002 issued and
			// 9001 released, the next call returns 9001.
			NgDiags.Debug(MethodInfo.GetCurrentMethod(), " -- _nextAvailPort={0}", _nextAvailPort);
			for( int port = PORT_BASE; port < _nextAvailPort; port++ )
			{
				// key not found
				if( !hashAvail.ContainsKey(port) )
				{
					NgDiags.Debug(MethodInfo.GetCurrentMethod(), " -- Does not ContainsKey port={0}", port);
					// we found an "opening"
					// add it for use
					hashAvail[port] = true;
					return port;
				}
			}
			hashAvail[_nextAvailPort] = true;
			// we start a new key
            return _nextAvailPort++;
		}

		public void ReleasePort( int port )
		{
			if (hashAvail.ContainsKey(port))
			{
				hashAvail.Remove(port);
				NgDiags.Debug(MethodInfo.GetCurrentMethod(), " --  port={0}", port);
			}
		}

		/// <summary>
		/// Return first available machine in queue
		/// </summary>
		/// <returns></returns>
		public FaxMachine AcquireMachine()
		{
			lock(_machineQueue.SyncRoot)
			{
				while (_machineQueue.Count > 0)
				{
					FaxMachine m = _machineQueue.Dequeue() as FaxMachine;
					if (m != null)
					{
						if (m.IsMachineDeactivated)
						{
							// if machine is dead, clean it up
							m.Dispose();
						}
						else
						{
							return m;
						}
					}
				}
			}
			return null;
		}

		public void RelinquishMachine(FaxMachine machine)
		{
			if (machine != null)
			{
				lock(_machineQueue.SyncRoot)
				{
					_machineQueue.Enqueue(machine);
				}
			}
		}


		/// <summary>
		/// FaxMachine construction starts a process and can block for up to 45 s, all while holding
		/// the queue lock. A machine that fails to start, a start timeout included, is logged and
		/// its port given back, so the rest of the pool is still built.
		/// </summary>
		public void AddMachine(int index)
		{
			if (m_bDisposed)
			{
				return;
			}

			int port = 0;
			try
			{
				FaxMachine m;
				lock(_machineQueue.SyncRoot)
				{
					port = GetNextAvailPort();
					m = new FaxMachine(index, port);
					Logger.Internal(MethodInfo.GetCurrentMethod(), "Machine #{0} port:{1} PID:{2} is NOW running...",
						m.Index, m.Port, m.PID);
					_machineQueue.Enqueue(m);
				}

			}
			catch (Exception e)
			{
				ReleasePort(port);
				FaxErrors.PublishException(e, MethodInfo.GetCurrentMethod());
			}
		}

		public void Dispose()
		{
			// Set first so that Exited handlers fired by the kills below do not respawn machines.
			m_bDisposed = true;
			NgDiags.Debug( MethodInfo.GetCurrentMethod(), "Clean the Machines.....");
			lock (_machineQueue.SyncRoot)
			{
				foreach (FaxMachine m in _machineQueue)
				{
					if (m != null)
					{
						try
						{
							m.Dispose();
						}
						catch 
						{
						}
					}
				}
				_machineQueue.Clear();
			}
		}
	}
}
