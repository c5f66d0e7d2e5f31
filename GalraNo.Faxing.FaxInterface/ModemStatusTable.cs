/*
 * Holds modem status as rows of a single ModemStatus table keyed by PortNumber in a DataSet built
 * on first use, and converts between those rows and ModemStatus objects. Lookups filter on the
 * port number and take the first match. Inserts, updates and deletes call AcceptChanges right
 * away, so no row is left pending. ModemStatusDB inherits this class and adds file loading and
 * saving around the same data set.
 */
using System.Data;

namespace GalraNo.Faxing.FaxInterface
{
	public class ModemStatusTable
	{
		private DataSet m_dsDataSet;

		public void ClearData()
		{
			GetDataSet().Tables["ModemStatus"].Rows.Clear();
		}

		public DataRow[] GetAllRows()
		{
			// An empty filter selects every row, and the sort string orders them by port, e.g.
			// ports 3, 1, 2 come back as 1, 2, 3.
			return GetDataSet().Tables["ModemStatus"].Select("", "PortNumber ASC");
		}

		public void InsertRow(ModemStatus modemStatus)
		{
			DataTable table = GetDataSet().Tables["ModemStatus"];
      
			DataRow row = table.NewRow();
			row["PortNumber"] = modemStatus.PortNumber;
			row["StatusDescription"] = modemStatus.StatusDescription;
			row["SentFaxCount"] = modemStatus.SentFaxCount;
			row["FailedFaxCount"] = modemStatus.FailedFaxCount;
			row["ReceivedFaxCount"] = modemStatus.ReceivedFaxCount;

			// A second row with the same port violates the primary key and Rows.Add throws;
			// UpdateRow is the path that replaces a row instead.
			table.Rows.Add(row);
			table.AcceptChanges();
		}

		public void UpdateRow(ModemStatus modemStatus)
		{
			DataRow row = GetRow(modemStatus);

			if (row != null)
			{
				row["PortNumber"] = modemStatus.PortNumber;
				row["StatusDescription"] = modemStatus.StatusDescription;
				row["SentFaxCount"] = modemStatus.SentFaxCount;
				row["FailedFaxCount"] = modemStatus.FailedFaxCount;
				row["ReceivedFaxCount"] = modemStatus.ReceivedFaxCount;
				row.Table.AcceptChanges();
			}
			else
			{
				// No row exists for the port yet, so the update becomes an insert.
				InsertRow(modemStatus);
			}
		}

		public void UpdateRow(DataRow newRow)
		{
			// The cast needs an int in PortNumber; the existing row for that port is deleted and
			// accepted before ImportRow, so the key is free when the copy is added.
			DataRow row = GetRow((int)newRow["PortNumber"]);

			if (row != null)
			{
				row.Delete();
				row.Table.AcceptChanges();
			}

			DataTable table = GetDataSet().Tables["ModemStatus"];
			table.ImportRow(newRow);
			table.AcceptChanges();
		}

		public void DeleteRow(ModemStatus modemStatus)
		{
			DataRow row = GetRow(modemStatus);

			if (row != null)
			{
				DataTable table = row.Table;
				table.Rows.Remove(row);
				table.AcceptChanges();
			}
		}

		public void DeleteRow(int portNumber)
		{
			DataRow row = GetRow(portNumber);

			if (row != null)
			{
				DataTable table = row.Table;
				table.Rows.Remove(row);
				table.AcceptChanges();
			}
		}

		public DataRow GetRow(ModemStatus modemStatus)
		{
			DataTable table = GetDataSet().Tables["ModemStatus"];

			// The port is placed in the filter as a quoted literal, e.g. port 4 gives
			// PortNumber='4'.
			string selectString = string.Format("PortNumber='{0}'", modemStatus.PortNumber);

			DataRow[] selectedRows = table.Select(selectString);

			if (selectedRows.Length > 0)
			{
				return selectedRows[0];
			}

			return null;
		}
    
		public DataRow GetRow(int portNumber)
		{
			DataTable table = GetDataSet().Tables["ModemStatus"];

			string selectString = string.Format("PortNumber='{0}'", portNumber.ToString());

			DataRow[] selectedRows = table.Select(selectString);

			if (selectedRows.Length > 0)
			{
				return selectedRows[0];
			}
			return null;
		}    

		public ModemStatus GetModemStatus(int portNumber)
		{
			DataTable table = GetDataSet().Tables["ModemStatus"];

			string selectString = string.Format("PortNumber='{0}'", portNumber);

			DataRow[] selectedRows = table.Select(selectString);

			if (selectedRows.Length > 0)
			{
				ModemStatus modemStatus = new ModemStatus();
				// Status is not restored because the table has no column for it, so it keeps its
				// default value.
				modemStatus.PortNumber = (int)selectedRows[0]["PortNumber"];
				modemStatus.StatusDescription = selectedRows[0]["StatusDescription"].ToString();
				modemStatus.SentFaxCount = (int)selectedRows[0]["SentFaxCount"];
				modemStatus.FailedFaxCount = (int)selectedRows[0]["FailedFaxCount"];
				modemStatus.ReceivedFaxCount = (int)selectedRows[0]["ReceivedFaxCount"];
				return modemStatus;
			}

			return null;
		}
    
		public DataSet GetDataSet()
		{
			if (m_dsDataSet == null)
			{
				// With WriteXml and ReadXml, the DataSet name becomes the root element and the
				// table name the element for each row.
				m_dsDataSet = new DataSet("DBModemStatus");
				DataTable dsTable;
				dsTable = m_dsDataSet.Tables.Add();

				dsTable.TableName = "ModemStatus";

				DataColumn dcColumn;
				dcColumn = dsTable.Columns.Add();
				dcColumn.ColumnName = "PortNumber";
				dcColumn.DataType = typeof(int);
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = 0;
				dcColumn.Unique = true;
				DataColumn keyColumn = dcColumn;

				dcColumn = dsTable.Columns.Add();
				dcColumn.ColumnName = "StatusDescription";
				dcColumn.DataType = typeof(string);
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = string.Empty;

				dcColumn = dsTable.Columns.Add();
				dcColumn.ColumnName = "SentFaxCount";
				dcColumn.DataType = typeof(int);
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = 0;
      
				dcColumn = dsTable.Columns.Add();
				dcColumn.ColumnName = "FailedFaxCount";
				dcColumn.DataType = typeof(int);
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = 0;

				dcColumn = dsTable.Columns.Add();
				dcColumn.ColumnName = "ReceivedFaxCount";
				dcColumn.DataType = typeof(int);
				dcColumn.AllowDBNull = false;
				dcColumn.DefaultValue = 0;

				DataColumn[] primaryKeys = new DataColumn[1];
				primaryKeys[0] = keyColumn;
				// PortNumber becomes the table's single key column, which also keeps it unique.
				dsTable.PrimaryKey = primaryKeys;
			}
			return m_dsDataSet;
		}
    
	}
}
