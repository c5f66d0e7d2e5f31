using System;
using System.Collections;
using Microsoft.Win32;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// The ODBCManager class allows you to interact
	/// with the ODBC registry entries with a familiar
	/// syntax.
	/// </summary>
	public class ODBCManager
	{
		const string ODBC_LOC_IN_REGISTRY = @"SOFTWARE\ODBC\";
		const string ODBC_INI_LOC_IN_REGISTRY = @"SOFTWARE\ODBC\ODBC.INI\";
		const string DSN_LOC_IN_REGISTRY = @"SOFTWARE\ODBC\ODBC.INI\ODBC Data Sources\";

		/// <summary>
		/// ODBCManager cannot be instantiated. Use its
		/// properties and methods instead.
		/// </summary>
		private ODBCManager() { }

		/// <summary>
		/// Returns a list of system DSNs
		/// </summary>
		public static ODBCDSN[] SystemDSNList
		{
			get {return GetDSNList(Registry.LocalMachine);}
		}

		/// <summary>
		/// Returns a list of user DSNs
		/// </summary>
		public static ODBCDSN[] UserDSNList
		{
			get {return GetDSNList(Registry.CurrentUser);}
		}

		/// <summary>
		/// Gets an instance of a system DNS
		/// </summary>
		/// <param name="dsnName">The name of the DSN to retrieve</param>
		/// <returns>An ODBCDsn instance</returns>
		public static ODBCDSN GetSystemDSN(string dsnName)
		{
			return GetDSN(Registry.LocalMachine, dsnName);
		}

		/// <summary>
		/// Gets an instance of a user DNS
		/// </summary>
		/// <param name="dsnName">The name of the DSN to retrieve</param>
		/// <returns>An ODBCDsn instance</returns>
		public static ODBCDSN GetUserDSN(string dsnName)
		{
			return GetDSN(Registry.CurrentUser, dsnName);
		}
    
		/// <summary>
		/// Gets a string array of DSNs based on the baseKey passed in.
		/// </summary>
		/// <param name="baseKey">The reference to the key to find DSNs.</param>
		/// <returns>DSN Name Array</returns>
		private static ODBCDSN[] GetDSNList(RegistryKey baseKey)
		{
			ArrayList dstList = new ArrayList();
			ODBCDSN[] dsnList = null;

			if(baseKey == null)
				return null;

			RegistryKey ODBCDataSources = OpenComplexSubKey(baseKey,DSN_LOC_IN_REGISTRY,false);

			if(ODBCDataSources != null)
			{
				string[] DSNs = ODBCDataSources.GetValueNames();

				if(DSNs != null)
				{
					foreach(string dsnName in DSNs)
					{
						ODBCDSN entry = GetDSN(baseKey,dsnName);

						if(entry != null)
							dstList.Add(entry);
					}
                
					if(dstList.Count > 0)
					{
						dsnList = new ODBCDSN[dstList.Count];
						dstList.CopyTo(dsnList,0);
					}
				}

				ODBCDataSources.Close();
			}

			return dsnList;
		}

		/// <summary>
		/// Gets an ODBCDsn instance based on the values of its attributes
		/// </summary>
		/// <param name="baseKey">The reference to the key to find ODBCDsn instance.</param>
		/// <param name="dsnName">The name of the DSN used to locate the instance.</param>
		/// <returns>An ODBCDSN instance</returns>
		private static ODBCDSN GetDSN(RegistryKey baseKey, string dsnName)
		{
			int valCount = 0;					// count of values stored for given DSN
			string driverDLL = null;			// main Driver DLL name
			RegistryKey odbcDataSourceKey = null; // Data Source key in registry
			RegistryKey dsnSubKey = null;		// DSN key subkey
			string[] valueNames = null;
			string[] valueList = null;
			ODBCDSN dsn = null;
            
			// Open up the Data Sources key in the registry
			odbcDataSourceKey = OpenComplexSubKey(baseKey,DSN_LOC_IN_REGISTRY,false);
        
			// The value named after the DSN under Data Sources holds the driver name. The settings
			// are read separately below.
			if(odbcDataSourceKey != null)		// check to see if Data Source key opened successfully
			{
				// Determine the name of the driver DLL used for the DSN; null when the DSN has no entry
				driverDLL = odbcDataSourceKey.GetValue(dsnName) as string;
                
				odbcDataSourceKey.Close();
			}
        
			// The DSN settings live in a subkey of ODBC.INI named after the DSN. If that subkey is
			// absent, the result is null even when the driver name was found.
			dsnSubKey = OpenComplexSubKey(baseKey,ODBC_INI_LOC_IN_REGISTRY + dsnName,false);
        
			if(dsnSubKey != null)
			{
				valueNames = dsnSubKey.GetValueNames();
				// Parallel to valueNames: valueList[i] holds the value of valueNames[i] as a
				// string.
				valueList = new string[valueNames.Length];

				// Build a list of all key values
				foreach(string name in valueNames)
				{
					valueList[valCount] = dsnSubKey.GetValue(name).ToString();
					valCount ++;
				}

				// Parse valueList string into properties of ADODBC instance
				dsn = ODBCDSN.ParseForODBCDSN(dsnName,driverDLL,valueNames,valueList);
            
				dsnSubKey.Close();
			}
            
			return dsn;
		}


		/// <summary>
		/// Attempts to open a subkey based on complexKeyStr string.
		/// </summary>
		/// <param name="baseKey">The starting point in the registry.</param>
		/// <param name="complexKeyStr">Keys separated by backslashes.</param>
		/// <param name="writable"><c>true</c>, if allow to write to key.</param>
		/// <returns>Reference to the opened subkey.</returns>
		public static RegistryKey OpenComplexSubKey(RegistryKey baseKey, string complexKeyStr, bool writable)
		{
			int indexFrom = 0;
			int indexFound = 0;
			string subKeyName = complexKeyStr;
			RegistryKey rtnKey = baseKey;

			if (baseKey == null)
				return null;
            
			if (complexKeyStr == null)
				return rtnKey;
                
                
			do
			{
				// Each search starts just past the previous backslash.
				indexFound = complexKeyStr.IndexOf( "\\", indexFrom );

				if (indexFound != -1)
				{
					subKeyName = complexKeyStr.Substring(indexFrom, 
						indexFound - indexFrom );
					indexFrom = indexFound + 1;
				}
				else
				{
					// No more backslashes: the rest is the last segment, and the loop ends after
					// this pass.
					subKeyName = complexKeyStr.Substring(indexFrom );
				}

				if (!subKeyName.Equals( string.Empty ) )
				{
					// Each key opened on the way is closed once its subkey is open.
					RegistryKey parentKey = rtnKey;
					rtnKey = rtnKey.OpenSubKey(subKeyName, writable );
					if (parentKey != baseKey)
						parentKey.Close();
				}
				// A missing key on the way ends the walk with null.
			} while (indexFound != -1 && rtnKey != null);

			return rtnKey;
		}
	}
}
