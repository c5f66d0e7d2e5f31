/*
 * Holds the live inbound fax table as a lock-guarded singleton and persists it to the XML file
 * named by the static Filename, which must be set first. LoadData fills the table from the file,
 * creating or rewriting the file when it is missing or not valid XML, and SaveData writes the
 * whole table back. The methods ending in AndSave change rows and rewrite the file under a
 * per-instance lock. SyncUpdate changes memory only, so its change reaches the file at the next
 * save.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Data.SqlClient;

namespace GalraNo.Faxing.FaxInterface
{
	public class InboundFaxDB : InboundFaxTable
	{
		private static string _sFileName = String.Empty;
		
		private static InboundFaxDB m_dsInboundFaxDB = null;
		private static readonly object m_instanceLock = new object();
		
		/// <summary>
		/// Serializes the row-changing methods below against each other; LoadData and SaveData do
		/// not take it.
		/// </summary>
		private object m_lockObject = new object();
		
		// the constructor is private to enforce the singleton pattern
		private InboundFaxDB()
		{}
		
		#region static Members
		/// <summary>
		/// Lazy creation under a lock, so two threads that both see null share one instance.
		/// </summary>
		public static InboundFaxDB Instance
		{
			get
			{
				lock( m_instanceLock )
				{
					if( m_dsInboundFaxDB == null )
					{
						m_dsInboundFaxDB = new InboundFaxDB();
					}
					
					return m_dsInboundFaxDB;
				}
			}
		}

		public static string Filename
		{
			get
			{
				return _sFileName;
			}
			set
			{
				_sFileName = value;
			}
		}
		
		#endregion

		#region NON-Static Members

		public void LoadData()
		{
			// Clearing first makes a load replace the rows instead of merging with them.
			this.ClearData();

			if ( File.Exists(_sFileName))
			{
				// Using here so that the file gets closed on an error
				using (FileStream fileSt = FaxUtils.WaitForSharedFileRead(_sFileName, FaxUtils.timeoutDefault))
				{
					// A null stream means the shared read wait timed out, which is reported as an
					// exception.
					if (fileSt != null)
					{
						try
						{
							base.GetDataSet().ReadXml(fileSt);
							fileSt.Close();
						}
						catch ( XmlException )
						{
							fileSt.Close();
							// The inbound fax file is corrupt so we over write it.
							this.GetDataSet().WriteXml( _sFileName );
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
				this.GetDataSet().WriteXml( _sFileName );
			}
		}

		public void SaveData()
		{
			if( _sFileName != String.Empty )
			{
				using (FileStream fileSt = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
				{
					if (fileSt != null)
					{
						this.GetDataSet().WriteXml(fileSt);
						fileSt.Close();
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

		public void DeleteRecordAndSave( Guid faxId)
		{
			lock( m_lockObject )
			{
				if( _sFileName != String.Empty )
				{
					// The file is opened before the row is removed, so a write timeout leaves the
					// in-memory table unchanged.
					using (FileStream fileSt = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if (fileSt != null)
						{
							this.DeleteRow( faxId );
							this.GetDataSet().WriteXml(fileSt);
							fileSt.Close();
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

		public void UpdateAndSave( InboundFax inboundFax)
		{
			lock( m_lockObject )
			{
				if( _sFileName != String.Empty )
				{
					using (FileStream fileSt = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if (fileSt != null)
						{
							// Inserts the fax when no row has its FaxId, so this also adds new
							// faxes.
							this.UpdateRow( inboundFax );
							this.GetDataSet().WriteXml(fileSt);
							fileSt.Close();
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
		
		public void SyncUpdate( InboundFax inboundFax)
		{
			lock( m_lockObject )
			{
				// Changes memory only; the file keeps the old values until one of the saving
				// methods runs.
				this.UpdateRow( inboundFax );
			}
		}
		
		public void BatchDeleteByDateAndSave( DateTime lastDateToDelete )
		{
			lock( m_lockObject )
			{
				if( _sFileName != String.Empty )
				{
					using (FileStream fileSt = FaxUtils.WaitForSharedFileWrite(_sFileName, FaxUtils.timeoutDefault))
					{
						if (fileSt != null)
						{

							DateTime currDate;
							// The loop runs over the array returned by Select, not over the live
							// row collection, so removing rows inside it is allowed.
							DataRow[] drCountArray = this.GetAllRows();
							DataTable dtCount = null;
							foreach( DataRow dr in drCountArray)
							{
								if( dtCount==null) 
								{
									dtCount = dr.Table; 
								}
								// Only the date parts are compared, so a fax received at any time
								// on the cutoff day is removed along with older ones.
								currDate = DateTime.Parse(dr["ReceivedDateTime"].ToString()).Date;
								if(lastDateToDelete.Date >= currDate)
								{
									dtCount.Rows.Remove( dr );
								}
							}
							// Null only when the table had no rows, and then nothing is written
							// back.
							if( dtCount != null )
							{
								dtCount.AcceptChanges();
								this.GetDataSet().WriteXml(fileSt);
							}
							fileSt.Close();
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
		#endregion
	}
}
