namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// One ODBC data source read from the registry: its name, its driver and its settings.
	/// </summary>
	public class ODBCDSN
	{
		private string m_dsnName;
		private string m_driver;
		private string[] m_valueNames;
		private string[] m_values;

		private ODBCDSN(string dsnName, string driver, string[] valueNames, string[] values)
		{
			m_dsnName = dsnName;
			m_driver = driver;
			m_valueNames = valueNames;
			m_values = values;
		}

		public static ODBCDSN ParseForODBCDSN(string dsnName, string driver, string[] valueNames, string[] values)
		{
			return new ODBCDSN(dsnName, driver, valueNames, values);
		}

		public string DSNName { get { return m_dsnName; } }

		public string Driver { get { return m_driver; } }

		public string[] ValueNames { get { return m_valueNames; } }

		public string[] Values { get { return m_values; } }
	}
}
