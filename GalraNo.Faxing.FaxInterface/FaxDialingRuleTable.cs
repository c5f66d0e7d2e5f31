/*
 * Builds and serves the in-memory DataSet holding the FaxDialingRule table and offers row
 * operations on it keyed by RuleId. GetDataSet creates the schema on first call and every other
 * method goes through it, so the table exists before any lookup. Inserts, updates and deletes end
 * with AcceptChanges, so rows are not left in an added, modified or deleted state.
 */
using System;
using System.Data;

namespace GalraNo.Faxing.FaxInterface
{
	public class FaxDialingRuleTable
	{
		#region Constructors
		#endregion Constructors

		#region Properties
		#endregion Properties

		#region Methods
		public void ClearData()
		{
			GetDataSet().Tables["FaxDialingRule"].Rows.Clear();
		}
		public DataRow[] GetAllRows()
		{
			// An empty filter selects all rows, sorted by RuleId ascending.
			return GetDataSet().Tables["FaxDialingRule"].Select("", "RuleId ASC");
		}
		/// <summary>
		/// inserts a new row into the dataSet.
		/// </summary>
		/// <param name="dialingRule"></param>
		public void InsertRow(FaxDialingRule dialingRule)
		{
			DataTable dt = GetDataSet().Tables["FaxDialingRule"];
			DataRow dr = dt.NewRow();
			dr["RuleId"] = dialingRule.RuleId;
			dr["Enabled"] = dialingRule.Enabled;
			dr["Mask"] = dialingRule.Mask;			
			dr["StripAtPosition"] = dialingRule.StripAtPosition;
			dr["StripAtDigitCount"] = dialingRule.StripAtDigitCount;
			dr["Prepend"] = dialingRule.Prepend;
			dr["StripTrailingCount"] = dialingRule.StripTrailingCount;
			dr["Append"] = dialingRule.Append;
			// Rows.Add throws a ConstraintException when RuleId already exists, since the column
			// is unique and the primary key.
			dt.Rows.Add(dr);
			dt.AcceptChanges();
		}

    /// <summary>
    /// Copies every field except RuleId onto the row with the same RuleId, or inserts the rule when
    /// none exists.
    /// </summary>
    public void UpdateRow(FaxDialingRule dialingRule)
    {
	    DataRow dr = GetRow(dialingRule);
	    if (dr != null)
	    {
		    dr["Mask"] = dialingRule.Mask;
		    dr["Enabled"] = dialingRule.Enabled;
		    dr["StripAtPosition"] = dialingRule.StripAtPosition;
		    dr["StripAtDigitCount"] = dialingRule.StripAtDigitCount;
		    dr["Prepend"] = dialingRule.Prepend;
		    dr["StripTrailingCount"] = dialingRule.StripTrailingCount;
		    dr["Append"] = dialingRule.Append;
		    dr.Table.AcceptChanges();
	    }
	    else
	    {
		    InsertRow(dialingRule);
	    }
    }
    /// <summary>
    /// This method accepts a complete DataRow from a table that has been 
    /// exported out as XML. 
    /// </summary>
    public void UpdateRow(DataRow newRow)
    {
      // Deleting then accepting removes the old row entirely, so ImportRow can add the replacement
      // without clashing on the RuleId key.
      DataRow currentRow = GetRow(newRow["RuleId"].ToString());
      if (currentRow != null)
      {
        currentRow.Delete();
        currentRow.Table.AcceptChanges();
      }
      // DataSet table lookup by name ignores case when only one table matches, so this finds the
      // FaxDialingRule table.
      DataTable dt = this.GetDataSet().Tables["FaxDialingrule"];
      dt.ImportRow(newRow);
      dt.AcceptChanges();
    }

		public void DeleteRow(FaxDialingRule dialingRule)
		{
			DataRow dr = GetRow(dialingRule);
			if (dr != null)
			{
				DataTable dt = dr.Table;
				dt.Rows.Remove(dr);
				dt.AcceptChanges();
			}
		}
		public void DeleteRow(string ruleId)
		{
			DataRow dr = GetRow(ruleId);
			if (dr != null)
			{
				DataTable dt = dr.Table;
				dt.Rows.Remove(dr);
				dt.AcceptChanges();
			}
		}
    public DataRow GetRow(FaxDialingRule dialingRule)
    {
      DataTable dt = GetDataSet().Tables["FaxDialingRule"];
      // RuleId is an int column; the quoted value is converted for the comparison, and since
      // RuleId is unique at most one row can match.
      string expression = String.Format("RuleId='{0}'", dialingRule.RuleId);
      DataRow[] dataRows = dt.Select(expression);
      if (dataRows.Length > 0) return dataRows[0];
      return null;
    }

    public DataRow GetRow(string ruleId)
    {
      DataTable dt = GetDataSet().Tables["FaxDialingRule"];
      string expression = String.Format("RuleId='{0}'", ruleId);
      DataRow[] dataRows = dt.Select(expression);
      if (dataRows.Length > 0) return dataRows[0];
      return null;
    }

		private DataSet m_dsDataSet;
		public DataSet GetDataSet()
		{
			if (m_dsDataSet == null)
			{
				// The DataSet and table names become the XML element names read and written by
				// FaxDialingRuleDB.
				m_dsDataSet = new DataSet("DBFaxDialingRule");
				DataTable dtSource = m_dsDataSet.Tables.Add();
				dtSource.TableName = "FaxDialingRule";

				DataColumn dcRuleId = dtSource.Columns.Add();
				dcRuleId.ColumnName = "RuleId";
				dcRuleId.DataType = typeof(int);
				// Rows added without a RuleId take 0, so a second such row would collide on the
				// unique key.
				dcRuleId.AllowDBNull = false;
				dcRuleId.DefaultValue = 0;
				dcRuleId.Unique = true;

				DataColumn dcEnabled = dtSource.Columns.Add();
				dcEnabled.ColumnName = "Enabled";
				dcEnabled.DataType = typeof(bool);
				dcEnabled.AllowDBNull = false;
				dcEnabled.DefaultValue = true;

				DataColumn dcMask = dtSource.Columns.Add();
				dcMask.ColumnName = "Mask";
				dcMask.DataType = typeof(string);
				// Storing a mask longer than 255 characters in this column is rejected.
				dcMask.MaxLength = 255;
				dcMask.AllowDBNull = false;
				dcMask.DefaultValue = "";

				DataColumn dcStripAtPosition = dtSource.Columns.Add();
				dcStripAtPosition.ColumnName = "StripAtPosition";
				// The strip, prepend and append columns allow DBNull, unlike RuleId, Enabled and
				// Mask.
				dcStripAtPosition.DataType = typeof(int);
				dcStripAtPosition.DefaultValue = 0;

				DataColumn dcStripAtDigitCount = dtSource.Columns.Add();
				dcStripAtDigitCount.ColumnName = "StripAtDigitCount";
				dcStripAtDigitCount.DataType = typeof(int);
				dcStripAtDigitCount.DefaultValue = 0;

				DataColumn dcPrepend = dtSource.Columns.Add();
				dcPrepend.ColumnName = "Prepend";
				dcPrepend.DataType = typeof(string);
				dcPrepend.DefaultValue = "";

				DataColumn dcStripTrailingCount = dtSource.Columns.Add();
				dcStripTrailingCount.ColumnName = "StripTrailingCount";
				dcStripTrailingCount.DataType = typeof(int);
				dcStripTrailingCount.DefaultValue = 0;

				DataColumn dcAppend = dtSource.Columns.Add();
				dcAppend.ColumnName = "Append";
				dcAppend.DataType = typeof(string);
				dcAppend.DefaultValue = "";

				DataColumn[] colArray = { dcRuleId };
				dtSource.PrimaryKey = colArray;

			}
			return m_dsDataSet;
		}
		#endregion Methods
	}
}
