/*
 * Declares the contract a fax server provider implements: sending, status polling, stopping, and
 * raising text events.
 */
namespace GalraNo.Faxing.FaxInterface
{
#region Imports
#endregion

public delegate void FaxSvcProviderEventDelegate(string sMessage);

public interface IFaxSvcProvider
{
	event FaxSvcProviderEventDelegate FaxProviderEvent;
	void Send(SentItem item,ref ItemStatus status);
	bool CheckStatus(ref ItemStatus status);
	void StopProvider();
	void SetAsMaster();
}
}
