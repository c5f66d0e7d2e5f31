/*
 * Holds an in-memory DataSet named "DBFax" with one "FaxStatus" table keyed by FaxID. GetDataSet
 * builds it on the first call and returns the same instance afterwards. InsertRow and UpdateRow
 * copy a FaxJob's fields into a row, GetRow finds rows by FaxID through escaped Select filters,
 * and DeleteRow removes them. Each change is followed by AcceptChanges, so the table holds no
 * pending row states. GetAllRows and GetNewJobNumSeed read rows with a positive JobID in
 * descending order.
 */
using System;
using System.Data;

namespace GalraNo.Faxing.FaxInterface
{
	/// <summary>
	/// FaxStatusTable - Contains the FaxStatus Table for updating into the FaxStatus.xml file.
	/// </summary>
	public class FaxStatusTable
	{
		#region Data Members
		/// <summary>
		/// Null until the first GetDataSet call builds the schema.
		/// </summary>
		private DataSet m_dsDataSet;
		#endregion

		#region Methods
		public void ClearData()
		{
			DataTable    dtFaxStatus = GetDataSet().Tables["FaxStatus"];
		
			// Removes all rows but keeps the table and its columns.
			dtFaxStatus.Rows.Clear();
		}

		public DataRow[] GetAllRows()
		{
			// Rows with JobID 0, the column default, are left out. The newest job comes first.
			DataRow[]     findrows  = GetDataSet().Tables["FaxStatus"].Select("JobID > 0","JobID DESC");

			return findrows;
		}

		// Inserts the fmi record into the Table Row for updating into the FaxStatus.xml file
		public void InsertRow( FaxJob job)
		{
			DataTable    dtFaxStatus    = GetDataSet().Tables["FaxStatus"];
			DataRow		dtRow         = dtFaxStatus.NewRow();

			// FaxID is the unique primary key, so inserting a FaxID that is already present
			// throws. UpdateRow avoids this by looking the row up first.
			dtRow["FaxID"]         = job.FMIFileInfo.NgFaxId;
			dtRow["JobID"]         = job.JobId;
			dtRow["StatusCode"]    = job.StatusCode;
			// Descriptions of 200 characters or more are cut to their first 200. For example, a
			// 250-character text is saved as characters 0 to 199.
			if ( job.StatusDescription.Length >= 200 )
			{
				dtRow["StatusInfo"] = job.StatusDescription.Substring(0,200);
			}
			else
			{
				dtRow["StatusInfo"] = job.StatusDescription;
			}
			dtRow["SrvrRefID"]     = job.ServerRefId;
			// Both times go into string columns, and ContinueJob parses them back with
			// DateTime.Parse.
			dtRow["ModifiedTime"]  = job.ScheduleTime;
			dtRow["SentTime"]      = job.DeliverTime;
			dtRow["Retries"]       = job.RetryTimes;
			dtRow["QueueFolder"]   = job.QueueFolder;
			dtRow["FromName"]      = job.FMIFileInfo.FromName;
			dtRow["FromCompany"]   = job.FMIFileInfo.FromCompany;
			dtRow["ToName"]        = job.FMIFileInfo.ToName;
			dtRow["ToCompany"]     = job.FMIFileInfo.ToCompany;
			dtRow["ToFaxNumber"]   = job.FMIFileInfo.ToFaxNumber;
			dtRow["DocumentType"]  = job.FMIFileInfo.DocType;
			dtRow["FaxService"]    = job.FaxService.ToString();

			dtFaxStatus.Rows.Add( dtRow);
			// Committing right away leaves the new row in the Unchanged state.
			dtFaxStatus.AcceptChanges();
 
		}

		//  Executes the edits into the row table
		public void UpdateRow(FaxJob job)
		{
			// Updates the row in place when the FaxID exists, and otherwise inserts a new one.
			DataRow findrow = GetRow( job);

			if ( findrow != null)
			{
				findrow["StatusCode"]    = job.StatusCode;
				// JobID is overwritten too, so the row always shows the id of the job that saved
				// it last.
				findrow["JobID"]         = job.JobId;
				if ( job.StatusDescription.Length >= 200 )
				{
					findrow["StatusInfo"] = job.StatusDescription.Substring(0,200);
				}
				else
				{
					findrow["StatusInfo"] = job.StatusDescription;
				}
				findrow["SrvrRefID"]    = job.ServerRefId;
				findrow["ModifiedTime"] = job.ScheduleTime;
				findrow["SentTime"]     = job.DeliverTime;
				findrow["SrvrRefID"]    = job.ServerRefId;
				findrow["Retries"]      = job.RetryTimes;
				findrow["QueueFolder"]  = job.QueueFolder;
				findrow["FromName"]     = job.FMIFileInfo.FromName;
				findrow["FromCompany"]  = job.FMIFileInfo.FromCompany;
				findrow["ToName"]       = job.FMIFileInfo.ToName;
				findrow["ToCompany"]    = job.FMIFileInfo.ToCompany;
				findrow["ToFaxNumber"]  = job.FMIFileInfo.ToFaxNumber;
				findrow["DocumentType"] = job.FMIFileInfo.DocType;
				findrow["FaxService"]   = job.FaxService.ToString();

				findrow.Table.AcceptChanges();
			}
			else
			{
				InsertRow(job);
			}

		}

		/// <summary>
		/// Replaces a row with a copy of one that may come from another table. The old row is
		/// deleted and committed first, so the import does not break the unique FaxID key.
		/// </summary>
		public void UpdateRow( DataRow newRow)
		{
			DataRow findrow = GetRow(newRow["FaxID"].ToString());    

			if ( findrow != null)
			{
				findrow.Delete();
				findrow.Table.AcceptChanges();
			}

			DataTable dtFaxStatus = GetDataSet().Tables["FaxStatus"];

			dtFaxStatus.ImportRow(newRow);
			dtFaxStatus.AcceptChanges();
		}

		// Removes the row data from the table
		public void DeleteRow( FaxJob job)
		{
			// Does nothing when no row matches the job's FaxID.
			DataRow findrow = GetRow( job);

			if ( findrow != null)
			{
				DataTable dtFaxStatus = findrow.Table;
				dtFaxStatus.Rows.Remove( findrow);        
				dtFaxStatus.AcceptChanges();
			}
		}
		
		// Removes the row data from the table
		public void DeleteRow( string sFaxID)
		{
			DataRow findrow = GetRow( sFaxID);

			if ( findrow != null)
			{
				DataTable dtFaxStatus = findrow.Table;
				dtFaxStatus.Rows.Remove( findrow);        
				dtFaxStatus.AcceptChanges();
			}
		}


		// Gets the row data by FaxID for updating the showsaveed flag and checking exist in DBFax
		public DataRow GetRow( FaxJob job)
		{
			DataTable    dtFaxStatus    = GetDataSet().Tables["FaxStatus"];
			// Quotes are doubled before the id goes into the filter. For example, O'B becomes
			// FaxID='O''B'. Because FaxID is unique, at most one row can match.
			string        findstr       = string.Format("FaxID='{0}'", EscapeFilterValue( job.FMIFileInfo.NgFaxId));
			DataRow[]     findrows       = dtFaxStatus.Select( findstr);

			if ( findrows.Length > 0 )
			{
				return findrows[0];
			}
			else
			{
				return null;
			}
		}

		public DataRow GetRow( string sFaxID)
		{
			DataTable    dtFaxStatus = GetDataSet().Tables["FaxStatus"];
			string        findstr     = string.Format("FaxID='{0}'", EscapeFilterValue( sFaxID));
			DataRow[]     findrows    = dtFaxStatus.Select( findstr);

			if ( findrows.Length > 0 )
			{
				return findrows[0];
			}
			else
			{
				return null;
			}
		}

		// Quotes a value for use inside a DataTable filter string literal
		private static string EscapeFilterValue( string value)
		{
			// Null passes through unchanged, and string.Format then renders it as empty, giving
			// the filter FaxID=''.
			return (value == null) ? null : value.Replace( "'", "''");
		}

		public int GetNewJobNumSeed( int nDefaultJobNumSeed)
		{
			// For example, a highest stored JobID of 42 gives 43, and a table with no positive
			// JobID returns the default.
			int nJobNumSeed = nDefaultJobNumSeed;

			// query = select JobID from Faxstatus where JobID > 0 order by JobID DESC
			DataRow[] findrows  = GetDataSet().Tables["FaxStatus"].Select("JobID > 0","JobID DESC");

			if ( findrows.Length > 0 )
			{
				nJobNumSeed = Int32.Parse( findrows[0]["JobID"].ToString());
				nJobNumSeed++;
			}

			return nJobNumSeed;
		}

		// Gets or Creates the DataSet which is the FaxStatus.xml database file
		public DataSet GetDataSet()
		{
			// if not already started
			if( m_dsDataSet == null)
			{
				// WriteXml uses the DataSet and table names as element names, and ReadXml needs
				// them to match when the file is loaded.
				m_dsDataSet = new DataSet( "DBFax");

				//
				// FaxStatus Table
				//
				DataTable dtFaxStatus = m_dsDataSet.Tables.Add();
				
				dtFaxStatus.TableName = "FaxStatus";

				// Create Columns
				DataColumn dcFaxID    = dtFaxStatus.Columns.Add();

				dcFaxID.ColumnName  = "FaxID";
				dcFaxID.DataType    = typeof(string);
				dcFaxID.MaxLength   = 255;
				// FaxID must be present, unique and at most 255 characters long.
				dcFaxID.AllowDBNull = false;
				dcFaxID.DefaultValue= "";
				dcFaxID.Unique      = true;

				DataColumn dcJobID  = dtFaxStatus.Columns.Add();
				dcJobID.ColumnName  = "JobID";
				dcJobID.DataType    = typeof(int);
				dcJobID.DefaultValue= 0;

				DataColumn dcStatusCode   = dtFaxStatus.Columns.Add();
				dcStatusCode.ColumnName   = "StatusCode";
				dcStatusCode.DataType     = typeof(string);
				dcStatusCode.MaxLength    = 32;
				dcStatusCode.AllowDBNull  = true;
				dcStatusCode.DefaultValue = "";

				DataColumn dcStatusInfo   = dtFaxStatus.Columns.Add();
				dcStatusInfo.ColumnName   = "StatusInfo";
				dcStatusInfo.DataType     = typeof(string);
				dcStatusInfo.MaxLength    = 255;
				dcStatusInfo.AllowDBNull  = true;
				dcStatusInfo.DefaultValue = "";

				DataColumn dcSrvrRefID    = dtFaxStatus.Columns.Add();
				dcSrvrRefID.ColumnName    = "SrvrRefID";
				dcSrvrRefID.DataType      = typeof(string);
				dcSrvrRefID.MaxLength     = 255;
				dcSrvrRefID.AllowDBNull   = true;
				dcSrvrRefID.DefaultValue  = "";

				// changed to a string because it was getting the current day for an invalid date
				DataColumn dcModifiedTime  = dtFaxStatus.Columns.Add();
				dcModifiedTime.ColumnName  = "ModifiedTime";
				dcModifiedTime.DataType    = typeof(string);
				dcModifiedTime.MaxLength   = 64;
				dcModifiedTime.AllowDBNull = true;
				dcModifiedTime.DefaultValue= "";

				DataColumn dcSentTime      = dtFaxStatus.Columns.Add();
				dcSentTime.ColumnName      = "SentTime";
				dcSentTime.DataType        = typeof(string);
				dcSentTime.MaxLength       = 64;
				dcSentTime.AllowDBNull     = true;
				dcSentTime.DefaultValue    = "";

				DataColumn dcRetries       = dtFaxStatus.Columns.Add();
				dcRetries.ColumnName       = "Retries";
				dcRetries.DataType         = typeof(int);
				// Retries may not be null and defaults to 0, so ContinueJob's Int32.Parse always
				// has a number to read.
				dcRetries.AllowDBNull      = false;
				dcRetries.DefaultValue     = 0;

				DataColumn dcQueueFolder     = dtFaxStatus.Columns.Add();
				dcQueueFolder.ColumnName     = "QueueFolder";
				dcQueueFolder.DataType       = typeof(string);
				dcQueueFolder.MaxLength      = 255;
				dcQueueFolder.AllowDBNull    = false;
				dcQueueFolder.DefaultValue   = "";

				DataColumn dcFromName        = dtFaxStatus.Columns.Add();
				dcFromName.ColumnName        = "FromName";
				dcFromName.DataType          = typeof(string);
				dcFromName.MaxLength         = 255;
				dcFromName.AllowDBNull       = true;
				dcFromName.DefaultValue      = string.Empty;

				DataColumn dcFromCompany     = dtFaxStatus.Columns.Add();
				dcFromCompany.ColumnName     = "FromCompany";
				dcFromCompany.DataType       = typeof(string);
				dcFromCompany.MaxLength      = 255;
				dcFromCompany.AllowDBNull    = true;
				dcFromCompany.DefaultValue   = string.Empty;

				DataColumn dcToName          = dtFaxStatus.Columns.Add();
				dcToName.ColumnName          = "ToName";
				dcToName.DataType            = typeof(string);
				dcToName.MaxLength           = 255;
				dcToName.AllowDBNull         = true;
				dcToName.DefaultValue        = string.Empty;

				DataColumn dcToCompany       = dtFaxStatus.Columns.Add();
				dcToCompany.ColumnName       = "ToCompany";
				dcToCompany.DataType         = typeof(string);
				dcToCompany.MaxLength        = 255;
				dcToCompany.AllowDBNull      = true;
				dcToCompany.DefaultValue     = string.Empty;

				DataColumn dcToFaxNumber     = dtFaxStatus.Columns.Add();
				dcToFaxNumber.ColumnName     = "ToFaxNumber";
				dcToFaxNumber.DataType       = typeof(string);
				dcToFaxNumber.MaxLength      = 64;
				dcToFaxNumber.AllowDBNull    = true;
				dcToFaxNumber.DefaultValue   = string.Empty;

				DataColumn dcDocumentType    = dtFaxStatus.Columns.Add();
				dcDocumentType.ColumnName    = "DocumentType";
				dcDocumentType.DataType      = typeof(string);
				dcDocumentType.MaxLength     = 32;
				dcDocumentType.AllowDBNull   = true;
				dcDocumentType.DefaultValue  = string.Empty;

				DataColumn dcFaxService      = dtFaxStatus.Columns.Add();
				dcFaxService.ColumnName      = "FaxService";
				dcFaxService.DataType        = typeof(string);
				dcFaxService.MaxLength       = 32;
				dcFaxService.AllowDBNull     = true;
				dcFaxService.DefaultValue    = string.Empty;

				// Primary Key
				DataColumn[] dcHeaderPK = new DataColumn[1];

				dcHeaderPK[0]       = dcFaxID;
				// Making FaxID the primary key also lets the table find rows by it.
				dtFaxStatus.PrimaryKey = dcHeaderPK;
			}

			return m_dsDataSet;
		}
		#endregion
	}
}
