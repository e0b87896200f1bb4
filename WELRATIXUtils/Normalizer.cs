namespace WELRATIXUtils
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Data.Common;

	// Folder attributes as WELRATIX encodes them: 4 raw bytes in FolderTable.fFolderAttributes,
	// byte 0 the folder type and byte 1 the folder category.
	public class FolderAttributes
	{
		public enum FolderType : byte
		{
			FAT_DEFAULT = 0
		}

		public enum FolderCategory : byte
		{
			DayNote = 1,
			Import = 2,
			Roll = 3,
			Group = 4,
			Share = 5
		}

		// Called once per folder; returning false stops the enumeration.
		public delegate bool AttributesDelegate(object param, int fid, FolderType type, FolderCategory cat, byte[] rawAttrs);

		private IConnector connect;

		public FolderAttributes(IConnector connect)
		{
			this.connect = connect;
		}

		// Reports the folders with ids from start to end, in id order, with their decoded and raw attributes.
		public void EnumAttributes(AttributesDelegate cb, object param, int start, int end)
		{
			General.ReadRange(connect, "SELECT fFolderId, fFolderAttributes FROM FolderTable " +
				"WHERE fFolderId >= ? AND fFolderId <= ? ORDER BY fFolderId;", start, end, delegate(IDataReader reader)
			{
				byte[] raw = new byte[4];
				reader.GetBytes(1, 0, raw, 0, raw.Length);
				return cb(param, reader.GetInt32(0), (FolderType)raw[0], (FolderCategory)raw[1], raw);
			});
		}
	}

	// The folders of each image, as WELRATIX encodes them in ImageTable.fFolderInfoArray.
	public class ImageFolders
	{
		// Called once per image; returning false stops the enumeration.
		public delegate bool FoldersDelegate(object param, int id, ArrayList folderIds);

		private IConnector connect;

		public ImageFolders(IConnector connect)
		{
			this.connect = connect;
		}

		// Reports every image with an id from start to end, in id order, those without folders too.
		public void EnumFolders(FoldersDelegate cb, object param, int start, int end)
		{
			General.ReadRange(connect, "SELECT fImageId, fFolderInfoArray FROM ImageTable " +
				"WHERE fImageId >= ? AND fImageId <= ? ORDER BY fImageId;", start, end, delegate(IDataReader reader)
			{
				return cb(param, reader.GetInt32(0), DecodeFolders(General.ReadBlob(reader, 1)));
			});
		}

		// The array holds 32-bit little-endian folder ids; zeros are empty slots.
		public static ArrayList DecodeFolders(byte[] data)
		{
			ArrayList ids = new ArrayList(data.Length / 4);
			for (int i = 0; i + 4 <= data.Length; i += 4)
			{
				int id = BitConverter.ToInt32(data, i);
				if (id != 0)
					ids.Add(id);
			}
			return ids;
		}
	}

	// Builds the relational tables xFolderAttributes and xImageFolders from the encoded data.
	public class Normalizer
	{
		private IConnector connect;
		private bool useConsole = false;
		private FolderAttributes folderAttributes;
		private ImageFolders imageFolders;

		public Normalizer(IConnector connect)
		{
			this.connect = connect;
			folderAttributes = new FolderAttributes(connect);
			imageFolders = new ImageFolders(connect);
		}

		// Report progress on the console, on a line that the caller ends
		public bool UseConsole
		{
			get { return useConsole; }
			set { useConsole = value; }
		}

		public FolderAttributes FolderAttributes
		{
			get { return folderAttributes; }
		}

		public ImageFolders ImageFolders
		{
			get { return imageFolders; }
		}

		// True when both relational tables exist
		public bool CheckTables()
		{
			using (IDbConnection conn = connect.NewConnection())
			{
				conn.Open();
				return TableExists(conn, "xFolderAttributes") && TableExists(conn, "xImageFolders");
			}
		}

		public void RebuildFolderAttributes(int start, int end)
		{
			ArrayList rows = new ArrayList();
			folderAttributes.EnumAttributes(delegate(object param, int fid, FolderAttributes.FolderType type,
				FolderAttributes.FolderCategory cat, byte[] rawAttrs)
			{
				rows.Add(new object[] { fid, (byte)type, (byte)cat });
				return true;
			}, null, start, end);
			Rebuild("xFolderAttributes", "fFolderId", "(fFolderId INTEGER, fFolderType TINYINT UNSIGNED, fFolderCategory TINYINT UNSIGNED)",
				"INSERT INTO xFolderAttributes (fFolderId, fFolderType, fFolderCategory) VALUES (?, ?, ?);", rows, start, end);
		}

		public void RebuildImageFolders(int start, int end)
		{
			ArrayList rows = new ArrayList();
			imageFolders.EnumFolders(delegate(object param, int id, ArrayList folderIds)
			{
				foreach (int fid in folderIds)
					rows.Add(new object[] { id, fid });
				return true;
			}, null, start, end);
			Rebuild("xImageFolders", "fImageId", "(fImageId INTEGER, fFolderId INTEGER)",
				"INSERT INTO xImageFolders (fImageId, fFolderId) VALUES (?, ?);", rows, start, end);
		}

		// Replaces the table's rows whose key is in the range with the given rows
		private void Rebuild(string table, string key, string columns, string insert, ArrayList rows, int start, int end)
		{
			using (IDbConnection conn = connect.NewConnection())
			{
				conn.Open();
				if (!TableExists(conn, table))
					Execute(conn, null, "CREATE TABLE " + table + " " + columns + ";");
				using (IDbTransaction tx = conn.BeginTransaction())
				{
					Execute(conn, tx, "DELETE FROM " + table + " WHERE " + key + " >= ? AND " + key + " <= ?;", start, end);
					foreach (object[] row in rows)
						Execute(conn, tx, insert, row);
					tx.Commit();
				}
			}
			if (useConsole)
				Console.Write("{0} {1} rows  ", table, rows.Count);
		}

		private static void Execute(IDbConnection conn, IDbTransaction tx, string sql, params object[] values)
		{
			using (IDbCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = sql;
				cmd.Transaction = tx;
				General.AddParameters(cmd, values);
				cmd.ExecuteNonQuery();
			}
		}

		private static bool TableExists(IDbConnection conn, string table)
		{
			try
			{
				using (IDbCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = "SELECT COUNT(*) FROM " + table + ";";
					cmd.ExecuteScalar();
				}
				return true;
			}
			catch (DbException)
			{
				return false;
			}
		}
	}
}
