using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Text;
using System.Text.RegularExpressions;

namespace GalraNo.Data
{
	/// <summary>
	/// The rows of one query. Parameters are written @name in the SQL and bound as ODBC
	/// parameters; Update writes the changed values back by the table's primary key.
	/// </summary>
	public class SmartDataTable : IDisposable
	{
		private static readonly Regex ParamPattern = new Regex(@"@\w+");
		private static readonly Regex TablePattern = new Regex(@"\bFROM\s+([\w\.]+)", RegexOptions.IgnoreCase);

		private DatabaseClient m_client;
		private string m_sql;
		private DataTable m_table = new DataTable();

		public SmartDataTable(string sql, DatabaseClient client, params SmartParam[] parameters)
		{
			m_client = client;
			m_sql = sql;
			using (OdbcCommand command = CreateCommand(sql, parameters))
			using (OdbcDataAdapter adapter = new OdbcDataAdapter(command))
			{
				adapter.Fill(m_table);
			}
		}

		private OdbcCommand CreateCommand(string sql, SmartParam[] parameters)
		{
			ArrayList values = new ArrayList();
			string text = ParamPattern.Replace(sql, delegate(Match m)
			{
				values.Add(FindParam(parameters, m.Value).Value);
				return "?";
			});
			return CreateCommand(text, values);
		}

		/// <summary>A command whose ? placeholders take the given values in order.</summary>
		private OdbcCommand CreateCommand(string text, ArrayList values)
		{
			OdbcCommand command = m_client.Connection.CreateCommand();
			command.CommandText = text;
			foreach (object value in values)
			{
				command.Parameters.Add(new OdbcParameter { Value = value ?? DBNull.Value });
			}
			return command;
		}

		private static SmartParam FindParam(SmartParam[] parameters, string name)
		{
			foreach (SmartParam p in parameters)
			{
				if (string.Equals(p.Name.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase))
				{
					return p;
				}
			}
			throw new ArgumentException("No value given for parameter " + name);
		}

		public int Count
		{
			get { return m_table.Rows.Count; }
		}

		public SmartRow this[int index]
		{
			get { return new SmartRow(m_table.Rows[index]); }
		}

		/// <summary>
		/// Writes each changed row back to the table the query reads, one UPDATE per row holding
		/// only the columns whose values changed.
		/// </summary>
		public void Update()
		{
			Match from = TablePattern.Match(m_sql);
			if (!from.Success)
			{
				throw new InvalidOperationException("No table to update in " + m_sql);
			}
			string tableName = from.Groups[1].Value;
			string[] keys = m_client.DBDriver.GetPrimaryKey(tableName);
			if (keys.Length == 0)
			{
				throw new InvalidOperationException("Table " + tableName + " has no primary key");
			}

			foreach (DataRow row in m_table.Rows)
			{
				if (row.RowState != DataRowState.Modified)
				{
					continue;
				}
				StringBuilder sql = new StringBuilder("UPDATE " + tableName + " SET ");
				ArrayList values = new ArrayList();
				foreach (DataColumn col in m_table.Columns)
				{
					if (!Equals(row[col, DataRowVersion.Original], row[col, DataRowVersion.Current]))
					{
						sql.Append(values.Count > 0 ? ", " : "").Append(col.ColumnName).Append(" = ?");
						values.Add(row[col, DataRowVersion.Current]);
					}
				}
				if (values.Count == 0)
				{
					continue;
				}
				for (int i = 0; i < keys.Length; i++)
				{
					sql.Append(i == 0 ? " WHERE " : " AND ").Append(keys[i]).Append(" = ?");
					values.Add(row[keys[i], DataRowVersion.Original]);
				}
				using (OdbcCommand command = CreateCommand(sql.ToString(), values))
				{
					command.ExecuteNonQuery();
				}
			}
			m_table.AcceptChanges();
		}

		public void Dispose()
		{
			m_table.Dispose();
		}
	}

	/// <summary>
	/// One row of a SmartDataTable; columns are read and set by name.
	/// </summary>
	public class SmartRow
	{
		private DataRow m_row;

		internal SmartRow(DataRow row)
		{
			m_row = row;
		}

		public NGValue this[string column]
		{
			get { return new NGValue(m_row[column]); }
			set
			{
				object v = value == null || value.IsNull ? DBNull.Value : value.Value;
				if (m_row.Table.Columns[column].DataType == typeof(Guid) && v is string)
				{
					v = new Guid((string)v);
				}
				m_row[column] = v;
			}
		}
	}

	public class SmartParam
	{
		private string m_name;
		private object m_value;

		public SmartParam(string name, object value)
		{
			m_name = name;
			m_value = value;
		}

		public string Name
		{
			get { return m_name; }
		}

		public object Value
		{
			get { return m_value; }
		}
	}

	/// <summary>
	/// A column value; DBNull and null both read as IsNull.
	/// </summary>
	public class NGValue
	{
		private object m_value;

		public NGValue(object value)
		{
			m_value = value;
		}

		public object Value
		{
			get { return m_value; }
		}

		public bool IsNull
		{
			get { return m_value == null || m_value is DBNull; }
		}

		public string GetString()
		{
			return IsNull ? string.Empty : m_value.ToString();
		}

		public char GetChar()
		{
			string s = GetString();
			return s.Length > 0 ? s[0] : '\0';
		}

		public override string ToString()
		{
			return GetString();
		}
	}

	/// <summary>
	/// A value to store in a SmartRow column.
	/// </summary>
	public class SmartValue : NGValue
	{
		public SmartValue(object value) : base(value)
		{
		}
	}
}
