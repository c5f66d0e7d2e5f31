/*
 * Borrows one fax machine from the MachineManager pool for one fax job, sends or polls that job
 * through it, and gives the machine back on Dispose. TryAcquire must succeed before SendFax or
 * QueryFax, which throw when no machine is held.
 */
using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Reflection;

namespace GalraNo.Faxing.FaxInterface
{
	public class MachineAcquisition : IDisposable
	{
		private FaxMachine _machine;
		private FaxJob _job;

		public MachineAcquisition(FaxJob job)
		{
			_job = job;
		}

		public bool TryAcquire()
		{
			lock (this)
			{
				bool bRetVal = false;
				// AcquireMachine disposes dead machines as it dequeues them, and returns null when
				// no live machine is left in the pool.
				_machine = MachineManager.Instance().AcquireMachine();
				if (_machine != null)
				{
					if (_machine.IsProviderReady)
					{
						bRetVal = true;
					}
					else
					{
						NgDiags.Debug(MethodInfo.GetCurrentMethod(), "Machine not ready!");
						MachineManager.Instance().RelinquishMachine(_machine);
						// Already back in the pool, so Dispose must not return it again.
						_machine = null;
					}
				}
				return bRetVal;
			}
		}

		public FaxMachine Machine { get { return _machine; } }

		public FaxJob Job { get { return _job; } }


		public void SendFax()
		{
			if (_job == null)
			{
				throw new ArgumentNullException("Missing job value");
			}
			if (_machine == null)
			{
				throw new ArgumentNullException("No machine assigned");
			}

			_machine.SendFax(_job);
		}

		public FaxJob.PollingStatus QueryFax()
		{
			if (_job == null)
			{
				throw new ArgumentNullException("Missing job");
			}
			if (_machine == null)
			{
				throw new ArgumentNullException("No machine assigned");
			}

			FaxJob.PollingStatus retVal = FaxJob.PollingStatus.Query;
			NgDiags.Debug(MethodInfo.GetCurrentMethod(), " StatusCode = {0} ", _job.StatusCode);		

			// Only a submitted fax is checked with the provider. For any other status the polling
			// result comes from the job alone.
			if ( _job.StatusCode == FaxStatus.submitted)
			{
				// Check with fax provider - final status (i.e. failed or sent, TIFF name
				_machine.CheckStatus(_job);
			}
			retVal = _job.GetPollingStatus();

			return retVal;
		}

		public void Dispose()
		{
			// Only a machine that TryAcquire kept is handed back. The field is null after a failed
			// attempt or when no attempt was made.
			if (_machine != null)
			{
				lock (this)
				{
					MachineManager.Instance().RelinquishMachine(_machine);
				}
			}
		}
	}
}
