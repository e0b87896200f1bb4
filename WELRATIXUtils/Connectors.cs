namespace WELRATIXUtils
{
	using System;
	using System.Data;
	using System.Data.Odbc;
	using System.Data.OleDb;

	// Makes connections to a WELRATIX catalog; callers open and dispose them.
	public interface IConnector
	{
		IDbConnection NewConnection();
	}

	// Connects through the Access ODBC driver. Dbq names the catalog for that driver;
	// Database names it for the SQLite driver that stands in for it (see stubs/).
	public class OdbcConnector : IConnector
	{
		private string connectionString;

		public OdbcConnector(string catalog)
		{
			connectionString = "Driver={Microsoft Access Driver (*.mdb)};Dbq=" + catalog +
				";Database=" + catalog + ";";
		}

		public IDbConnection NewConnection()
		{
			return new OdbcConnection(connectionString);
		}
	}

	// Connects through the Jet OLE DB provider.
	public class OleDbConnector : IConnector
	{
		private string connectionString;

		public OleDbConnector(string catalog)
		{
			connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + catalog + ";";
		}

		public IDbConnection NewConnection()
		{
			return new OleDbConnection(connectionString);
		}
	}

	public class General
	{
		// True when the catalog's VersionTable holds version 2, the only one supported.
		public static bool CheckCatalogVersion(IConnector connect)
		{
			using (IDbConnection conn = connect.NewConnection())
			using (IDbCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT fVersion FROM VersionTable;";
				conn.Open();
				object version = cmd.ExecuteScalar();
				return version != null && version != DBNull.Value && Convert.ToInt32(version) == 2;
			}
		}

		// Runs a query over an id range (its two ? parameters) and hands on each row until told to stop
		internal static void ReadRange(IConnector connect, string sql, int start, int end, Func<IDataReader, bool> row)
		{
			using (IDbConnection conn = connect.NewConnection())
			using (IDbCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				AddParameters(cmd, start, end);
				conn.Open();
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read() && row(reader))
					{
					}
				}
			}
		}

		// A BLOB column's bytes. IsDBNull must not be asked first: through ODBC it reads the
		// column as text, and GetBytes then fails.
		internal static byte[] ReadBlob(IDataReader reader, int ordinal)
		{
			byte[] data = new byte[reader.GetBytes(ordinal, 0, null, 0, 0)];
			reader.GetBytes(ordinal, 0, data, 0, data.Length);
			return data;
		}

		// Adds the values as positional (?) parameters, in order.
		internal static void AddParameters(IDbCommand cmd, params object[] values)
		{
			foreach (object value in values)
			{
				IDbDataParameter p = cmd.CreateParameter();
				p.Value = value;
				cmd.Parameters.Add(p);
			}
		}
	}
}
