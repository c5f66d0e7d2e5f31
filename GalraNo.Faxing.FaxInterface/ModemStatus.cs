/*
 * Plain data holder for one modem port's status text, state, and sent, failed and received fax
 * counts, which ModemStatusTable copies to and from its rows.
 */
namespace GalraNo.Faxing.FaxInterface
{
	public class ModemStatus
	{
  	private int m_portNumber;
		private string m_statusDescription;
		/// <summary>
		/// ModemStatusTable has no column for this value, so it is not written to or read from the
		/// status file.
		/// </summary>
		private ModemStatusEnum m_status;
		private int m_sentFaxCount;
		private int m_failedFaxCount;
		private int m_receivedFaxCount;

		#region Properties
		public int PortNumber
		{
			get { return m_portNumber; }
			set { m_portNumber = value; }
		}

		public string StatusDescription
		{
			get { return m_statusDescription; }
			set { m_statusDescription = value; }
		}

		public ModemStatusEnum Status
		{
			get { return m_status; }
			set { m_status = value; }
		}

		public int SentFaxCount
		{
			get { return m_sentFaxCount; }
			set { m_sentFaxCount = value; }
		}

		public int FailedFaxCount
		{
			get { return m_failedFaxCount; }
			set { m_failedFaxCount = value; }
		}

		public int ReceivedFaxCount
		{
			get { return m_receivedFaxCount; }
			set { m_receivedFaxCount = value; }
		}
		#endregion
    
		public ModemStatus()
		{
		}
	}
}
