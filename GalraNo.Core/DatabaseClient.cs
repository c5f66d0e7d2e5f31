using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using GalraNo.Core;

namespace GalraNo.Data
{
	/// <summary>
	/// An open ODBC connection to a data source name. The connection is opened by the
	/// constructor, so an unreachable database throws here.
	/// </summary>
	public class DatabaseClient : IDisposable
	{
		private OdbcConnection m_connection;
		private DBDriver m_driver;

		public DatabaseClient(InstanceMgr owner, string dsn, string login, string password)
		{
			OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder();
			builder["DSN"] = dsn;
			if (!string.IsNullOrEmpty(login)) builder["UID"] = login;
			if (!string.IsNullOrEmpty(password)) builder["PWD"] = password;
			m_connection = new OdbcConnection(builder.ConnectionString);
			m_connection.Open();
			m_driver = new DBDriver(this);
		}

		internal OdbcConnection Connection
		{
			get { return m_connection; }
		}

		public DBDriver DBDriver
		{
			get { return m_driver; }
		}

		public void Dispose()
		{
			if (m_connection != null)
			{
				m_connection.Dispose();
				m_connection = null;
			}
		}
	}

	/// <summary>
	/// Reads the catalog of the connected database through the standard information_schema.
	/// </summary>
	public class DBDriver
	{
		private DatabaseClient m_client;

		internal DBDriver(DatabaseClient client)
		{
			m_client = client;
		}

		public void GetTables(ArrayList tables)
		{
			using (SmartDataTable table = new SmartDataTable(
				"SELECT table_name FROM information_schema.tables WHERE table_type = 'BASE TABLE'", m_client))
			{
				for (int i = 0; i < table.Count; i++)
				{
					tables.Add(table[i]["table_name"].GetString());
				}
			}
		}

		/// <summary>
		/// Returns null when the table has no columns, that is when it does not exist.
		/// </summary>
		public DBTableSchemaInfo GetTableSchema(string tableName)
		{
			DBTableSchemaInfo info = new DBTableSchemaInfo();
			using (SmartDataTable table = new SmartDataTable(
				"SELECT column_name, data_type FROM information_schema.columns WHERE lower(table_name) = lower(@table) ORDER BY ordinal_position",
				m_client, new SmartParam("@table", tableName)))
			{
				for (int i = 0; i < table.Count; i++)
				{
					info.Fields[table[i]["column_name"].GetString()] = table[i]["data_type"].GetString();
				}
			}
			return info.Fields.Count > 0 ? info : null;
		}

		internal string[] GetPrimaryKey(string tableName)
		{
			ArrayList keys = new ArrayList();
			using (SmartDataTable table = new SmartDataTable(
				"SELECT k.column_name FROM information_schema.table_constraints c " +
				"JOIN information_schema.key_column_usage k ON k.constraint_name = c.constraint_name AND k.table_name = c.table_name " +
				"WHERE c.constraint_type = 'PRIMARY KEY' AND lower(c.table_name) = lower(@table) ORDER BY k.ordinal_position",
				m_client, new SmartParam("@table", tableName)))
			{
				for (int i = 0; i < table.Count; i++)
				{
					keys.Add(table[i]["column_name"].GetString());
				}
			}
			return (string[])keys.ToArray(typeof(string));
		}
	}

	/// <summary>
	/// A table's columns: Fields maps each column name to its data type name.
	/// </summary>
	public class DBTableSchemaInfo
	{
		private Hashtable m_fields = new Hashtable(StringComparer.OrdinalIgnoreCase);

		public Hashtable Fields
		{
			get { return m_fields; }
		}
	}
}
