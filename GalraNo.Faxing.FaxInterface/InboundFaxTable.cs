/*
 * Defines the in-memory InboundFax table and the row operations shared by InboundFaxDB and
 * ArchiveInboundFaxDB. GetDataSet builds the schema on first use, and every other member reaches
 * the table through it, so each instance works on one DataSet. Each change is followed by
 * AcceptChanges, which keeps rows unchanged and makes removals final before the table is written
 * out. Rows are found by the unique FaxId, or by ProviderFaxId or FileName, and the first match is
 * taken.
 */
using System;
using System.Data;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Data.SqlClient;

namespace GalraNo.Faxing.FaxInterface
{
	public class InboundFaxTable
	{
		/// <summary>
		/// Built lazily by GetDataSet and assigned nowhere else.
		/// </summary>
		private DataSet m_dsDataSet;

		public void ClearData()
		{
			this.GetDataSet().Tables["InboundFax"].Rows.Clear();
		}

		public DataRow[] GetAllRows()
		{
			// An empty filter selects every row. The result is an array, so rows removed from the
			// table afterwards stay in it.
			return this.GetDataSet().Tables["InboundFax"].Select("", "FaxId ASC");
		}
		
		public DataRow[] GetAllRowsByDateTime()
		{
			// Newest received fax first.
			return this.GetDataSet().Tables["InboundFax"].Select("", "ReceivedDateTime DESC");
		}
		
		# region Insert

		public void InsertRow(InboundFax inboundFax)
		{
			DataTable table = this.GetDataSet().Tables["InboundFax"];
			DataRow dr = table.NewRow();
			dr["FaxId"] = inboundFax.FaxId;
			dr["ProviderFaxId"] = inboundFax.ProviderFaxId;
			dr["PortNumber"] = inboundFax.PortNumber;
			dr["SenderId"] = inboundFax.SenderId;
			dr["ReceivedDateTime"] = inboundFax.ReceivedDateTime;
			dr["ProcessedDateTime"] = inboundFax.ProcessedDateTime;
			dr["Duration"] = inboundFax.Duration;
			dr["NumberOfPages"] = inboundFax.NumberOfPages;
			dr["Status"] = inboundFax.Status.ToString();
			dr["Description"] = inboundFax.Description;
			dr["FileName"] = inboundFax.FileName;
			table.Rows.Add(dr);
			// FaxId is unique, so adding a row with an existing FaxId makes Rows.Add throw before
			// this line is reached.
			table.AcceptChanges();
		}
		
		# endregion Insert

		# region Update

		public void UpdateRow( InboundFax inboundFax )
		{			
			// Works as an upsert: a row with the same FaxId has all eleven columns overwritten,
			// otherwise the fax is inserted as a new row.
			DataRow dr = this.GetRow( inboundFax );
			if( dr != null )
			{
				dr["FaxId"] = inboundFax.FaxId;
				dr["ProviderFaxId"] = inboundFax.ProviderFaxId;
				dr["PortNumber"] = inboundFax.PortNumber;
				dr["SenderId"] = inboundFax.SenderId;
				dr["ReceivedDateTime"] = inboundFax.ReceivedDateTime;
				dr["ProcessedDateTime"] = inboundFax.ProcessedDateTime;
				dr["Duration"] = inboundFax.Duration;
				dr["NumberOfPages"] = inboundFax.NumberOfPages;
				// Status is stored as its string form in a string column.
				dr["Status"] = inboundFax.Status.ToString();
				dr["Description"] = inboundFax.Description;
				dr["FileName"] = inboundFax.FileName;
				dr.Table.AcceptChanges();
			}
			else
			{
				this.InsertRow( inboundFax);
			}
		}
		
		# endregion Update
		
		# region UnitTest
		
		public void UpdateRow( DataRow newRow )
		{
			// The incoming row may belong to another table, so its FaxId is read as text and
			// parsed back to a Guid to find the local row.
			DataRow dr = this.GetRow( new Guid( newRow["FaxId"].ToString() ) );

			if( dr != null )
			{
				// Delete only marks the row. AcceptChanges then removes it, which must happen
				// before ImportRow, or the copy's FaxId would clash with the unique key.
				dr.Delete();
				dr.Table.AcceptChanges();
			}

			DataTable table = this.GetDataSet().Tables["InboundFax"];
			table.ImportRow(newRow);
			table.AcceptChanges();
		}
		
		# endregion

		# region DELETES

		public void DeleteRow( InboundFax inboundFax)
		{
			// Nothing happens when no row has this FaxId.
			DataRow dr = this.GetRow( inboundFax );
			if( dr != null )
			{
				DataTable table = dr.Table;
				table.Rows.Remove( dr ); // Can only delete rows from the same table they belong to
				table.AcceptChanges();
			}
		}

		public void DeleteRow(Guid faxId)
		{
			DataRow dr = this.GetRow( faxId );
			if( dr != null )
			{
				DataTable table = dr.Table;
				table.Rows.Remove( dr ); // Can only delete rows from the same table they belong to
				table.AcceptChanges();
			}
		}
		
		# endregion DELETES

		# region SELECTS

		public DataRow GetRow( InboundFax inboundFax )
		{
			DataTable table = this.GetDataSet().Tables["InboundFax"];
			// The Guid is compared as quoted text, which the expression engine converts to the
			// column's Guid type.
			string sFilter = String.Format("FaxId='{0}'", inboundFax.FaxId );
			DataRow[] foundRows = table.Select(sFilter);
			if( foundRows.Length > 0)
			{
				// FaxId is unique, so at most one row can match.
				return foundRows[0];
			}
			else
			{
				return null;
			}
		}
		
		public DataRow GetRow( Guid faxId )
		{
			DataTable table = this.GetDataSet().Tables["InboundFax"];
			string sFilter = String.Format("FaxId='{0}'", faxId.ToString() );
			DataRow[] foundRows = table.Select(sFilter);
			if( foundRows.Length > 0)
			{
				return foundRows[0];
			}
			else
			{
				return null;
			}
		}

		public DataRow GetRow( string providerFaxId )
		{
			DataTable table = this.GetDataSet().Tables["InboundFax"];
			// ProviderFaxId is not unique, so when several rows share a value the first one found
			// is returned.
			string sFilter = String.Format("ProviderFaxId='{0}'", EscapeFilterValue(providerFaxId));
			DataRow[] foundRows = table.Select(sFilter);
			if( foundRows.Length > 0)
			{
				return foundRows[0];
			}
			else
			{
				return null;
			}
		}
		
		public DataRow GetRowByFileName( string fileName )
		{
			DataTable table = this.GetDataSet().Tables["InboundFax"];
			string sFilter = String.Format("FileName='{0}'", EscapeFilterValue(fileName));
			DataRow[] foundRows = table.Select(sFilter);
			if( foundRows.Length > 0)
			{
				return foundRows[0];
			}
			else
			{
				return null;
			}
		}
		
		private static string EscapeFilterValue( string value )
		{
			// Doubles single quotes so the value stays one string literal inside a Select filter;
			// for example a'b becomes a''b. A null value prints as empty text, so the filter then
			// matches rows whose column is empty.
			return value == null ? null : value.Replace("'", "''");
		}
		
		# endregion SELECTS
		
		public DataSet GetDataSet( )
		{
			// The schema is built once. Later calls return the same DataSet, with any rows loaded
			// or added since.
			if ( null == m_dsDataSet )
			{
				// DATASET
				m_dsDataSet = new System.Data.DataSet("DBInboundFax");

				// DATATABLE
				DataTable dtDataTable = m_dsDataSet.Tables.Add();
				dtDataTable.TableName = "InboundFax";

				// DATACOLUMN
				DataColumn dcColumn = dtDataTable.Columns.Add();
				// Every column disallows null and has a default, so a new row without a given
				// value gets empty text, zero, Guid.Empty or DateTime.MinValue.
				dcColumn.ColumnName = "FaxId";
				dcColumn.DataType = typeof( System.Guid );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = Guid.Empty;
				dcColumn.Unique = true;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "ProviderFaxId";
				dcColumn.DataType = typeof( string );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = string.Empty;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "PortNumber";
				dcColumn.DataType = typeof( string );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = string.Empty;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "SenderId";
				dcColumn.DataType = typeof( string );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = string.Empty;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "ReceivedDateTime";
				dcColumn.DataType = typeof( DateTime );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = DateTime.MinValue;
				
				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "ProcessedDateTime";
				dcColumn.DataType = typeof( System.DateTime );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = DateTime.MinValue;
				
				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "Duration";
				dcColumn.DataType = typeof( int );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = 0;
				
				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "NumberOfPages";
				dcColumn.DataType = typeof( int );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = 0;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "Status";
				dcColumn.DataType = typeof( string );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = String.Empty;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "Description";
				dcColumn.DataType = typeof( string );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = String.Empty;

				dcColumn = dtDataTable.Columns.Add();
				dcColumn.ColumnName = "FileName";
				dcColumn.DataType = typeof( string );
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = String.Empty;

				DataColumn[] dcPK = new DataColumn[1];
				dcPK[0] = dtDataTable.Columns["FaxId"]; 
				// Makes FaxId the primary key, so ReadXml and Rows.Add also enforce its
				// uniqueness.
				dtDataTable.PrimaryKey = dcPK;
			}
			return m_dsDataSet;

		}
	}
}
