using System;
using System.ServiceProcess;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// This is the class implemented by the various providers (DTI, Esker, etc)
	/// </summary>
	public abstract class FaxProviderVM : MarshalByRefObject
	{
		/// <summary>
		/// Initialize and submit a fax job
		/// </summary>
		/// <param name="item">A SentItem</param>
		/// <param name="status">ItemStatus</param>
		public abstract void SubmitFax(SentItem item, ref ItemStatus status);

		/// <summary>
		/// Gets the status of a fax job
		/// </summary>
		/// <param name="status">An ItemStatus</param>
		/// <returns></returns>
		public abstract bool GetFaxStatus(ref ItemStatus status);
		
		/// <summary>
		/// Determines whether the provicider is ready to accept requests
		/// </summary>
		/// <returns></returns>
		public abstract bool IsProviderready();
		/// <summary>
		/// Stop the provider service
		/// </summary>
		public abstract void StopProvider();
	}
}
