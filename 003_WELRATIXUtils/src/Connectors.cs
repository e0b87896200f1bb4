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
