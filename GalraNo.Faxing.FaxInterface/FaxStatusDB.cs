using System;
using System.Data;
using System.IO;
using System.Xml;


namespace GalraNo.Faxing.FaxInterface
{
	public class FaxStatusDB : FaxStatusTable
	{
		#region Data Members

		private static FaxStatusDB m_dsStatusDB = null;
		private static readonly object m_instanceLock = new object();
		private static string _sFileName = string.Empty;
		private object m_lockObject = new object();

		#endregion

		#region C-Tor

		// private contructor for Singleton pattern
		private FaxStatusDB()
		{
		}

		#endregion

		#region Constructor logic

		public static FaxStatusDB Instance
		{
			get
			{
				// The lazy creation is locked, so threads on first access share one instance.
				lock (m_instanceLock)
				{
					if ( m_dsStatusDB == null)
					{
						m_dsStatusDB = new FaxStatusDB();
					}
					return m_dsStatusDB;
				}
			}
		}

		public static string Filename
		{
			get { return _sFileName; }
			set	{ _sFileName = value; }
		}

		// Clears the rows in the faxstatus, and loads the data from the FaxStatus.xml file into the
		// DataSet object DBFax, FaxTable
		public void LoadData()
		{
			DataSet dsDBLoad    = GetDataSet();

			// Clear Data
			ClearData();
			
			if (File.Exists( _sFileName))
			{
				//
				// Read Data
				using (FileStream fsFile  = FaxUtils.WaitForSharedFileRead( _sFileName, FaxUtils.timeoutDefault))
				{				
					if (fsFile != null)
					{		
						// Reads the content from the file into the Table, and then closes the file
						try
						{
							// ReadXml fills the existing tables, which keeps the schema that
							// GetDataSet built.
							dsDBLoad.ReadXml(fsFile);
              fsFile.Close();
						}
						catch (XmlException)
						{
							fsFile.Close();
							
							//
							// Write Data
							dsDBLoad.WriteXml(_sFileName);
						}
					}
					else
					{
						throw new NullReferenceException("WaitForSharedFileRead timed out for file " + _sFileName);
					}
				}
			}
			else
			{
				//
				// Write Data - Create the file
				dsDBLoad.WriteXml(_sFileName);
			}
		}
		
		// Saves the table into the file
		public void SaveData()
		{
			// SaveData takes the same lock as the save methods below, so it cannot overlap with them.
			lock (m_lockObject)
			{
				if(_sFileName != string.Empty)
				{
					using(FileStream fsFile = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if ( fsFile != null)
						{
							GetDataSet().WriteXml(fsFile);
							fsFile.Close();
						}
						else
						{
							throw new NullReferenceException("WaitForSharedFileWrite time dout for file " + _sFileName);
						}
					}
				}
				else
				{
					throw new InvalidOperationException( "The file name is blank");
				}
			}
		}

		// Makes changes to the table and saves the change in the file
		public void DeleteRecordAndSave( string faxID)
		{
			lock (m_lockObject)
			{
				if (_sFileName != string.Empty)
				{
					using (FileStream fsFile = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if ( fsFile != null)
						{
							DeleteRow( faxID);
							GetDataSet().WriteXml(fsFile);
							fsFile.Close();
						}
						else
						{
							throw new NullReferenceException("WaitForSharedFileWrite time dout for file " + _sFileName);
						}
					}
				}
				else
				{
					throw new InvalidOperationException( "The file name is blank");
				}
			}
		}

		/// <summary>
		/// This is an atomic command (within this application)
		/// to fetch the edited rows and save to the fax data base file.
		/// </summary>
		/// <param name="job"></param>
		public void UpdateAndSave( FaxJob job)
		{
			lock (m_lockObject)
			{
				if (_sFileName != string.Empty)
				{
					using (FileStream fsFile = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if ( fsFile != null)
						{
							// The row change and the file write both happen under the lock and the
							// shared-write handle, so other writers in this process cannot
							// interleave.
							UpdateRow( job);
							GetDataSet().WriteXml(fsFile);
							fsFile.Close();
						}
						else
						{
							throw new NullReferenceException("WaitForSharedFileWrite timed out for file " + _sFileName);
						}
					}
				}
				else
				{
					throw new InvalidOperationException( "The file name is blank");
				}
			}
		}

		/// <summary>
		/// synchronized version used by faxbrowser.
		/// </summary>
		/// <param name="job"></param>
		public void SyncUpdate( FaxJob job)
		{
			lock (m_lockObject)
			{
				// This changes memory only. The change reaches the file on the next save.
				UpdateRow( job);
			}
		}

		public void BatchDeleteByDateAndSave( DateTime lastDateToDelete)
		{
			lock (m_lockObject)
			{
				if (_sFileName != string.Empty)
				{
					using (FileStream fsFile = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if ( fsFile != null)
						{
							DataRow[] dr = GetAllRows();
							DataTable fmiRows = null;

							foreach ( DataRow curRow in dr)
							{
								if ( fmiRows == null)
									fmiRows = curRow.Table;

								// A row with an empty or unparseable SentTime has no date to compare,
								// so it is kept and the batch goes on.
								DateTime rowDate;
								if (!DateTime.TryParse( curRow["SentTime"].ToString(), out rowDate))
									continue;
								rowDate = rowDate.Date;

								// The comparison is by date only and is inclusive, so rows sent on
								// lastDateToDelete itself are removed too.
								if ( lastDateToDelete.Date >= rowDate)
								{
									// This is safe while looping because dr is a separate array
									// returned by Select.
									fmiRows.Rows.Remove( curRow);        
								}
							}

							// When no rows exist, nothing is written and the file is left
							// unchanged.
							if ( fmiRows != null)
							{
								fmiRows.AcceptChanges();
								this.GetDataSet().WriteXml(fsFile);
							}

							fsFile.Close();
						}
						else
						{
							throw new NullReferenceException("WaitForSharedFileWrite timed out for file " + _sFileName);
						}
					}
				}
				else
				{
					throw new InvalidOperationException( "The file name is blank");
				}
			}
		}


		#endregion
	}
}
