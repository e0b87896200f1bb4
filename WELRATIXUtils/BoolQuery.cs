namespace WELRATIXUtils
{
	using System;
	using System.Collections;
	using System.Data;
	using System.Diagnostics;
	using System.IO;
	using System.Text;

	using antlr;
	using antlr.collections;

	/// <summary>
	/// A boolean tag query over a catalog: parsed from text, turned into SQL by the tree walker,
	/// narrowed by the media-type and online/offline options, and run.
	/// </summary>
	public class BoolQuery
	{
		// Called once per matching file, in id order; returning false stops the query.
		public delegate bool ResultsDelegate(int id, int size, string origName, string fullMedia,
			string caption, string state, ArrayList folders);

		private IConnector connect;
		private Hashtable tags = new Hashtable();   // folder name (case-sensitive) to folder id
		private string condition = "";
		private string parseTree = "";
		private string errorMsg = "";
		private bool exit = false;

		public bool All { get; set; } = true;
		public bool Stills { get; set; }
		public bool Videos { get; set; }
		public bool Creations { get; set; }
		public bool Audio { get; set; }
		public bool Offline { get; set; } = true;
		public bool Online { get; set; } = true;
		public bool Edits { get; set; }

		public BoolQuery(IConnector connect)
		{
			this.connect = connect;
			using (IDbConnection conn = connect.NewConnection())
			using (IDbCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = "SELECT fFolderId, fFolderName FROM FolderTable;";
				conn.Open();
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
						tags[Text(reader, 1)] = reader.GetInt32(0);
				}
			}
		}

		public bool Exit
		{
			get { return exit; }
		}

		public string ErrorMsg
		{
			get { return errorMsg; }
		}

		public string ParseTree
		{
			get { return parseTree; }
		}

		// The whole statement for the last query parsed, with the current options
		public string SQL
		{
			get
			{
				StringBuilder sql = new StringBuilder("SELECT it.fImageId, it.fMediaFileSize, it.fImageOriginalFileName, " +
					"it.fMediaFullPath, it.fMediaEditedFullPath, it.fImageCaption, it.fMediaProxyPathIdFromMedia, " +
					"it.fFolderInfoArray FROM ImageTable AS it WHERE " + condition);
				ArrayList types = new ArrayList();
				if (Stills) types.Add("it.fImageAttributes IN (0, 16, 32)");
				if (Videos) types.Add("it.fImageAttributes=1");
				if (Audio) types.Add("it.fImageAttributes=2");
				if (Creations) types.Add("it.fImageAttributes=3");
				if (!All && types.Count > 0)
					sql.Append(" AND (" + String.Join(" OR ", (string[])types.ToArray(typeof(string))) + ")");
				if (Online && !Offline)
					sql.Append(" AND it.fMediaProxyPathIdFromMedia=0");
				if (Offline && !Online)
					sql.Append(" AND it.fMediaProxyPathIdFromMedia<>0");
				return sql.Append(" ORDER BY it.fImageId;").ToString();
			}
		}

		// Reads one query, up to its semicolon or the end of input. False on a syntax error or
		// unknown tags, with ErrorMsg telling why.
		public bool Parse(TextReader input)
		{
			WELRATIXBoolParser parser = new WELRATIXBoolParser(new WELRATIXBoolLexer(input));
			try
			{
				parser.expr();
			}
			catch (RecognitionException ex)
			{
				errorMsg = ex.Message;
				return false;
			}
			catch (TokenStreamException ex)
			{
				errorMsg = ex.Message;
				return false;
			}
			exit = parser.Exit;
			if (exit)
				return true;

			StringBuilder tree = new StringBuilder();
			AppendTree(tree, parser.returnAST, 0);
			parseTree = tree.ToString();

			WELRATIXBoolTreeWalker walker = new WELRATIXBoolTreeWalker();
			walker.WELRATIXTags = tags;
			condition = walker.expr(parser.returnAST, 0);
			errorMsg = walker.ErrorMsg;
			return !walker.Error;
		}

		// One node a line, each child one space further in than its parent
		private static void AppendTree(StringBuilder tree, AST node, int indent)
		{
			tree.Append(' ', indent);
			tree.Append(node.Type == WELRATIXBoolTokenTypes.TAG ? "\"" + node.getText() + "\"" : node.getText());
			tree.Append(Environment.NewLine);
			for (AST child = node.getFirstChild(); child != null; child = child.getNextSibling())
				AppendTree(tree, child, indent + 1);
		}

		public void ExecuteQry(ResultsDelegate cb, ref TimeSpan queryTime)
		{
			Stopwatch watch = Stopwatch.StartNew();
			using (IDbConnection conn = connect.NewConnection())
			using (IDbCommand cmd = conn.CreateCommand())
			{
				cmd.CommandText = SQL;
				conn.Open();
				using (IDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						string path = Text(reader, 4);
						if (!Edits || path.Length == 0)
							path = Text(reader, 3);
						// Stored full paths have doubled backslashes
						if (!cb(reader.GetInt32(0), reader.GetInt32(1), Text(reader, 2), path.Replace("\\\\", "\\"),
							Text(reader, 5), reader.GetInt32(6) != 0 ? "offline" : "online", ImageFolders.DecodeFolders(General.ReadBlob(reader, 7))))
							break;
					}
				}
			}
			queryTime = watch.Elapsed;
		}

		// A string column, empty when null, without trailing NULs
		private static string Text(IDataReader reader, int ordinal)
		{
			return reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal).TrimEnd('\0');
		}
	}
}
