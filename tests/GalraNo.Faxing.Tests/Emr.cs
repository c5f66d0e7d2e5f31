/*
 * Helpers that let tests run SQL on the EMR database over ODBC, to set up fax_result rows and read
 * them back. Each call opens its own connection from the fixed DSN string and disposes it together
 * with the command. Arguments bind in order to the ? placeholders, because ODBC parameters are
 * positional.
 */
using System;
using System.Data.Odbc;

namespace GalraNo.Faxing.Tests
{
	/// <summary>Direct access to the EMR database stand-in, to prepare and check rows.</summary>
	public static class Emr
	{
		public const string Dsn = "DSN=EMR;UID=emr;PWD=emrpass";

		public static int Execute(string sql, params object[] args)
		{
			using (OdbcConnection c = new OdbcConnection(Dsn))
			using (OdbcCommand cmd = Command(c, sql, args))
			{
				return cmd.ExecuteNonQuery();
			}
		}

		public static object Scalar(string sql, params object[] args)
		{
			using (OdbcConnection c = new OdbcConnection(Dsn))
			using (OdbcCommand cmd = Command(c, sql, args))
			{
				return cmd.ExecuteScalar();
			}
		}

		private static OdbcCommand Command(OdbcConnection c, string sql, object[] args)
		{
			c.Open();
			OdbcCommand cmd = new OdbcCommand(sql, c);
			foreach (object a in args) cmd.Parameters.Add(new OdbcParameter { Value = a });
			return cmd;
		}

		/// <summary>Adds a pending fax_result row and gives its id.</summary>
		public static Guid NewPendingFax(string practiceId = null, Guid? locationId = null)
		{
			Guid id = Guid.NewGuid();
			// A null practice or location is sent as DBNull.Value so that the column gets SQL
			// NULL. A null parameter Value would instead supply no value at all.
			Execute("INSERT INTO fax_result (fax_result_id, fax_status, modify_timestamp, doc_id, practice_id, location_id) VALUES (?, 'Pending', now(), '', ?, ?)",
				id, (object)practiceId ?? DBNull.Value, locationId.HasValue ? (object)locationId.Value : DBNull.Value);
			return id;
		}

		public static string Status(Guid id)
		{
			return (string)Scalar("SELECT fax_status FROM fax_result WHERE fax_result_id = ?", id);
		}
	}
}
