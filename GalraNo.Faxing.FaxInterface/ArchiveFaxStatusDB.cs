/*
 * Singleton that keeps archived fax status rows in the XML file named by the static Filename,
 * loading them into the inherited data set and writing them back on request. Reads and writes go
 * through FaxUtils helpers that wait up to the default timeout for shared file access, and a null
 * stream means that wait ran out.
 */
using System;
using System.IO;

namespace GalraNo.Faxing.FaxInterface
{
	public class ArchiveFaxStatusDB : FaxStatusTable
	{
		private static string _sFileName = string.Empty;

		private static ArchiveFaxStatusDB m_dsStatusDB;

		private ArchiveFaxStatusDB() {}
	
		public static ArchiveFaxStatusDB Instance
		{
			get
			{
				if (m_dsStatusDB == null)
				{
					m_dsStatusDB = new ArchiveFaxStatusDB();
				}

				return m_dsStatusDB;
			}
		}

		public static string Filename
		{
			get{return _sFileName;}
			set{_sFileName = value;}
		}

		public void LoadData()
		{
			// Rows are cleared first so loading replaces rather than merges.
			ClearData();

			if(File.Exists(_sFileName))
			{
				using (FileStream  fs = FaxUtils.WaitForSharedFileRead(_sFileName, FaxUtils.timeoutDefault))
				{
					if (fs != null)
					{
						GetDataSet().ReadXml(fs);
						fs.Close();
					}
					else
					{
						throw new NullReferenceException("WaitForSharedFileRead timed out for file " + _sFileName);
					}
				}
			}
			else
			{
				// With no file yet, the cleared data set is written out so the file exists for
				// later loads.
				GetDataSet().WriteXml(_sFileName);
			}
		}

		public void SaveData()
		{
			// Check for empty filenames
			if(!string.IsNullOrEmpty(_sFileName))
			{
				using (FileStream  fs = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
				{
					if (fs != null)
					{
						GetDataSet().WriteXml(fs);
						fs.Close();
					}
					else
					{
						throw new NullReferenceException("WaitForSharedFileWrite time dout for file " + _sFileName);
					}
				}
			}
			else
			{
				throw new InvalidOperationException("The file name is blank");
			}
		}
	}
}
