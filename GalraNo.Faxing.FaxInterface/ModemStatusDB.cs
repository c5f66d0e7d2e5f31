/*
 * Persists the modem status table to the XML file named by Filename and keeps the in-memory rows
 * in step with it. Every method that touches rows takes the one instance lock. The save methods
 * write only after FaxUtils has opened the file for writing. SyncUpdate changes memory alone, and
 * a later SaveData or UpdateAndSave writes it out.
 */
using System;
using System.IO;
using System.Xml;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// Singleton that keeps modem status in the XML file named by Filename. Instance is created on
	/// first use under a lock.
	/// </summary>
	public class ModemStatusDB : ModemStatusTable
	{
		private static string _sFileName = string.Empty;
		private static ModemStatusDB m_dsModemStatusDB = null;
		/// <summary>
		/// Static lock for creating the singleton; m_lockObject below guards the rows and file
		/// access of the one instance.
		/// </summary>
		private static readonly object m_instanceLock = new object();

		private object m_lockObject = new object();

		private ModemStatusDB()
		{
		}

		public static ModemStatusDB Instance
		{
			get 
			{
				lock (m_instanceLock)
				{
					if (m_dsModemStatusDB == null)
					{
						m_dsModemStatusDB = new ModemStatusDB();
					}
					return m_dsModemStatusDB;
				}
			}
		}

		public static string Filename
		{
			get{return _sFileName;}
			set{_sFileName = value;}
		}

		public void LoadData()
		{
			lock(m_lockObject)
			{
				// Always clear the rows in memory before getting the rows from file.
				ClearData();

				if(File.Exists(_sFileName))
				{
					// Waits up to FaxUtils.timeoutDefault for shared read access; a null stream
					// means the wait ran out.
					using (FileStream  fs = FaxUtils.WaitForSharedFileRead(_sFileName, FaxUtils.timeoutDefault))
					{
						if (fs != null)
						{
							try
							{
								GetDataSet().ReadXml(fs);
								fs.Close();
							}
							catch(XmlException)
							{
								// The stream is closed before WriteXml reopens the same path, and
								// the unreadable file is overwritten with whatever the data set
								// holds after the failed read.
								fs.Close();
								GetDataSet().WriteXml(_sFileName);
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
					GetDataSet().WriteXml(_sFileName);
				}
			}
		}
	
		public void SaveData()
		{
			lock(m_lockObject)
			{
				// Only the empty string is checked, which is the value the static name starts with
				// until Filename is set.
				if(_sFileName != string.Empty)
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

		/// <summary>
		/// Holds the same lock as UpdateAndSave, SyncUpdate, LoadData and SaveData. The row is
		/// removed only after the file is opened, so a timeout leaves memory unchanged.
		/// </summary>
		public void DeleteRecordAndSave(int portNumber)
		{
			lock(m_lockObject)
			{
				if(_sFileName != string.Empty)
				{
					using (FileStream  fs = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if (fs != null)
						{
							DeleteRow(portNumber);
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

		public void UpdateAndSave(ModemStatus modemStatus)
		{
			lock(m_lockObject)
			{
				if(_sFileName != string.Empty)
				{
					using (FileStream  fs = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if (fs != null)
						{
							// UpdateRow inserts a row for the port when none exists, so this both
							// adds and changes records.
							UpdateRow(modemStatus);
							GetDataSet().WriteXml(fs);
							fs.Close();
						}
												
						else
						{
							throw new NullReferenceException("WaitForSharedFileWrite timed out for file " + _sFileName);
						}
					}
				}
				else 
				{
					throw new InvalidOperationException("The file name is blank");
				}
			}
		}
		
		public void SyncUpdate(ModemStatus modemStatus)
		{
			lock(m_lockObject)
			{
				// Memory only; the file keeps its old content until one of the saving methods
				// runs.
				UpdateRow(modemStatus);
			}
		}
	}
}
