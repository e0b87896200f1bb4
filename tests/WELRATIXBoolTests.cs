/*
 * Runs the WELRATIXBool program on a freshly built sample catalog and checks its listings, options
 * and error messages, then drives the lexer and parser directly. Bool rebuilds the catalog in the
 * test's own directory on every call and sends the query on standard input, so no check depends on
 * an earlier one; the last two tests need no database.
 */
using System.Collections;
using System.IO;
using System.Xml;
using antlr;
using WELRATIXUtils;
using Xunit;

public class WELRATIXBoolTests
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own directory.
	/// </summary>
	readonly string dir = Helpers.TempDir();
	string Bool(string args, string query)
	{
		return Helpers.Run("WELRATIXBool.exe", args + " " + Helpers.MakeCatalog(dir), dir, query);
	}

	[Fact]
	public void QueryListsExactlyTheMatchingFiles()
	{
		// Word and symbol operators are mixed, and tags appear both bare and quoted.
		string output = Bool("", "(Paris OR \"London\") and NOT Family | (\"Notes\" & !Paris);");
		Assert.Contains("Name,File,Caption,State\n-----------------------\n" +
			"bridge.jpg,D:\\Trip\\bridge.jpg,\"\",offline\nstreet.avi,C:\\Photos\\street.avi,\"Street\",online\n" +
			"card.psd,C:\\Work\\card.psd,\"Card\",offline\n", output);
		Assert.DoesNotContain("eiffel", output);
	}

	[Fact]
	public void XmlListsFiles()
	{
		string output = Bool("/xml", "Family;");
		XmlDocument doc = new XmlDocument();
		// The XML may follow other output, so it is parsed from its root element on.
		doc.LoadXml(output.Substring(output.IndexOf("<psabool>")));
		Assert.Equal("C:\\Work\\card.psd", doc.SelectSingleNode("/psabool/file[@name='card.psd' and @state='offline']/path").InnerText);
		Assert.Equal(2, doc.SelectNodes("/psabool/file").Count);
	}

	[Fact]
	public void CountTakesBothOptionPrefixes()
	{
		Assert.Contains("2 matching files", Bool("-/c", "Paris;"));
	}

	[Fact]
	public void TreeAndSqlAreShown()
	{
		string output = Bool("/t /sql", "Paris & !London;");
		Assert.Contains("AND\n \"Paris\"\n NOT\n  \"London\"\n", output);
		// Paris becomes a subquery on xImageFolders, the table built from the encoded folder
		// arrays.
		Assert.Contains("FROM ImageTable AS it WHERE (EXISTS (Select xif.fImageId FROM xImageFolders AS xif WHERE xif.fImageId=it.fImageId AND xif.fFolderId=2)", output);
	}

	[Fact]
	public void MediaAndStateOptionsFilter()
	{
		// Each call builds the catalog again, so the order of these checks does not matter.
		Assert.Contains("2 matching files", Bool("/c /vi /au", "not Places;"));
		Assert.Contains("street.avi,", Bool("/vi /au", "not Places;"));
		Assert.Contains("song.mp3,", Bool("/vi /au", "not Places;"));
		Assert.Contains("2 matching files", Bool("/c /im", "not Places;"));
		Assert.Contains("card.psd,", Bool("/cr", "not Places;"));
		Assert.Contains("3 matching files", Bool("/c /on", "not Places;"));
		string offline = Bool("/off", "not Places;");
		Assert.Contains("bridge.jpg,", offline);
		Assert.DoesNotContain("eiffel", offline);
	}

	[Fact]
	public void EditedPathsAndSemicolons()
	{
		// eiffel.jpg has an edited path and shows it; street.avi has none, so it keeps its
		// original path even with /ed.
		Assert.Contains("Name;File;Caption;State\n-----------------------\neiffel.jpg;C:\\Photos\\Edited\\eiffel.jpg;\"The tower\";online\nstreet.avi;C:\\Photos\\street.avi;", Bool("/ed /ss", "Paris;"));
	}

	[Fact]
	public void ErrorsAreReported()
	{
		Assert.Contains("\"Rome\" is not a tag or collection", Bool("", "Paris | Rome;"));
		// This is the text of the parser's mismatched-token error, with the names of the expected
		// and found tokens.
		Assert.Contains("expecting \"right paren\", found \"semi-colon\"", Bool("", "(Paris | London;"));
		Assert.Contains("unexpected char: '#'", Bool("", "#;"));
		Assert.Contains("**Can not use /off and /on options together", Bool("/on /off", ""));
	}

	[Fact]
	public void TablesAreRebuiltOnRb()
	{
		Assert.Contains("Building relational tables", Bool("", "exit;"));
		// Bool would rebuild the catalog, so this run uses the one just prepared; its tables
		// already exist, and nothing is built.
		Assert.DoesNotContain("Building", Helpers.Run("WELRATIXBool.exe", "sample.welratix", dir, "exit;"));
		Assert.Contains("Building relational tables", Helpers.Run("WELRATIXBool.exe", "/rb sample.welratix", dir, "exit;"));
	}

	[Fact]
	public void ExitEndsWithoutAQuery()
	{
		string output = Bool("", "exit;");
		Assert.DoesNotContain("Name,File", output);
		Assert.DoesNotContain("error", output);
	}

	[Fact]
	public void TerminalSessionGoesOnAfterAnError()
	{
		// script gives the README's interactive command a terminal; TERM=xterm is the user's own.
		string exe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "WELRATIXBool.exe");
		Helpers.MakeCatalog(dir);
		// Output through the terminal has CR LF line ends, so the carriage returns are removed
		// before matching.
		string output = Helpers.Exec("env", "TERM=xterm script -qec \"TERM=dumb MONO_IOMAP=all mono '" + exe + "' sample.welratix\" /dev/null",
			dir, "Rome;\nParis;\nexit;\n").Replace("\r", "");
		Assert.Contains("\"Rome\" is not a tag or collection", output);
		Assert.Contains("eiffel.jpg,C:\\Photos\\eiffel.jpg,\"The tower\",online\nstreet.avi,", output);
		Assert.DoesNotContain("timed out", output);
	}

	// The rules beneath: the lexer's tokens and the operators' precedence
	[Fact]
	public void LexerGivesTokensAndStopsAfterTheSemicolon()
	{
		// The types follow the input's order: three word operators, three symbol operators, the
		// two parentheses, the quoted and bare tags, then SEMI.
		StringReader input = new StringReader("Or AND not | & ! ( ) \"a \\\"b\\\\\" word; rest");
		WELRATIXBoolLexer lexer = new WELRATIXBoolLexer(input);
		ArrayList types = new ArrayList();
		Token token;
		do
		{
			token = lexer.nextToken();
			types.Add(token.Type);
		} while (token.Type != WELRATIXBoolTokenTypes.SEMI && token.Type != WELRATIXBoolTokenTypes.EOF);
		Assert.Equal(new object[] { 5, 7, 9, 6, 8, 10, 12, 13, 11, 11, 4 }, types.ToArray());
		// The semicolon held back after "word" is returned without reading further, so the rest
		// stays in the input.
		Assert.Equal(" rest", input.ReadToEnd());
		// Each backslash takes the next character as it is, giving a, space, quote, b and one
		// backslash.
		Assert.Equal("a \"b\\", new WELRATIXBoolLexer(new StringReader("\"a \\\"b\\\\\"")).nextToken().getText());
	}

	[Fact]
	public void NotBindsTighterThanAndThanOr()
	{
		WELRATIXBoolParser parser = new WELRATIXBoolParser(new WELRATIXBoolLexer(new StringReader("a | ! b & c | d;")));
		parser.expr();
		// OR is left-associative and NOT binds tightest, so the input parses as ((a | ((!b) & c))
		// | d), which flattens to this.
		Assert.Equal("OR OR a AND NOT b c d", Flatten(parser.returnAST));
	}

	/// <summary>
	/// Prefix order, space-separated and without brackets; only the node order shows the nesting.
	/// </summary>
	static string Flatten(antlr.collections.AST node)
	{
		string text = node.getText();
		for (var child = node.getFirstChild(); child != null; child = child.getNextSibling())
			text += " " + Flatten(child);
		return text;
	}
}
