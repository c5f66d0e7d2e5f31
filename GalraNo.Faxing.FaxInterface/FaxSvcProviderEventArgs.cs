/*
 * Carries one read-only text message from a fax service provider to event handlers.
 */
using System;

namespace GalraNo.Faxing.FaxInterface
{
	#region Events
	public class FaxSvcProviderEventArgs: EventArgs
	{
		string _message;

		public FaxSvcProviderEventArgs(string sMessage)
		{
			_message = sMessage;
		}

		public String Message
		{
			get
			{
				return _message;
			}
		}
	}
	#endregion

	}
