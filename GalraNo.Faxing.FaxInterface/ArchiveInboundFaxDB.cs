/*
 * Keeps one shared in-memory copy of the inbound fax table and moves it to and from the XML file
 * named by the static Filename. Filename must be set first. LoadData replaces the rows from the
 * file, creating or rewriting the file when it is missing or not valid XML, and SaveData writes
 * the whole table back.
 */
using System;
using System.Xml.Serialization;
using System.IO;
using System.Xml;
using System.Data.SqlClient;

namespace GalraNo.Faxing.FaxInterface
{
	public class ArchiveInboundFaxDB : InboundFaxTable
	{
		/// <summary>
		/// Static, so every caller of Instance shares this one path; InboundFaxDB keeps its own.
		/// </summary>
		private static string _sFileName = String.Empty;
		
		private static ArchiveInboundFaxDB m_dsInboundFaxDB = null;
		
		// the constructor is private to enforce the singleton pattern
		private ArchiveInboundFaxDB()
		{}
		
		#region static Members
		public static ArchiveInboundFaxDB Instance
		{
			get
			{
				if( m_dsInboundFaxDB == null )
				{
					m_dsInboundFaxDB = new ArchiveInboundFaxDB();
				}
				
				return m_dsInboundFaxDB;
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
			// Rows are cleared first, so a load replaces the table instead of merging into it.
			this.ClearData();

			if ( File.Exists(_sFileName))
			{
				// Using here so that the file gets closed on an error
				using (FileStream fileSt = FaxUtils.WaitForSharedFileRead(_sFileName, FaxUtils.timeoutDefault))
				{
					// A null stream means the shared read wait timed out, and it is reported as an
					// exception rather than treated as an empty file.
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
		#endregion
	}
}
