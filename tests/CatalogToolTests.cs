/*
 * Runs the command-line tool against a freshly generated sample catalog and checks fragments of
 * its printed output, then calls the library's folder-id and attribute decoding directly. Each
 * test makes its catalog with Helpers.MakeCatalog in its own temp directory and runs the
 * executable through Tool. Some tests rely on state the tool keeps between runs: relational tables
 * built on first use, and a LastCat.txt file beside the test assembly.
 */
using System.Collections;
using System.IO;
using System.Xml;
using WELRATIXUtils;
using Xunit;

public class CatalogToolTests
{
	const string Exe = "WELRATIXTool.exe";
	/// <summary>
	/// xUnit creates a new instance for every test, so each test gets its own temp directory and
	/// catalog.
	/// </summary>
	readonly string dir = Helpers.TempDir();
	/// <summary>
	/// dir is handed to Helpers.Run, which is why bare names such as 2004.welratix below are found
	/// in the temp directory.
	/// </summary>
	string Tool(string args) { return Helpers.Run(Exe, args, dir); }

	[Fact]
	public void FaPrintShowsTagPathsTypesAndCategories()
	{
		string catalog = Helpers.MakeCatalog(dir);
		string output = Tool("/fa-print /tp " + catalog);
		Assert.Contains("\"Places\\London\",   3,FAT_DEFAULT,", output);
		Assert.Contains("\"Import (07/04/2003 10:00:00)\",   5,FAT_DEFAULT,         Import", output);
		Assert.Contains("\"Favorites\",   9,          5,              0", output);
	}

	[Fact]
	public void FaDumpShowsRawBytes()
	{
		string output = Tool("/fa-dump 9 \"" + Helpers.MakeCatalog(dir) + "\"");
		// The leading 9 limits the dump to folder 9, so no other folder such as Places may appear.
		Assert.Contains("\"Favorites\",   9,   128,     0,     0,     5, 10000000-00000000-00000000-00000101", output);
		Assert.DoesNotContain("\"Places\"", output);
		// A catalog whose name starts with a digit is not read as a range.
		File.Copy(Path.Combine(dir, "sample.welratix"), Path.Combine(dir, "2004.welratix"));
		// With no range given, the digit-leading name must still be taken as the catalog; the next
		// call shows that a range followed by that name also works.
		Assert.Contains("\"Favorites\",   9,   128,", Tool("/fa-dump 2004.welratix"));
		Assert.Contains("\"Favorites\",   9,   128,", Tool("/fa-dump 9 2004.welratix"));
	}

	[Fact]
	public void IfPrintListsImagesWithPathsAndFolders()
	{
		string output = Tool("/if-print /fp \"" + Helpers.MakeCatalog(dir) + "\"");
		Assert.Contains("C:\\Photos\\eiffel.jpg,   1,    photo,  online, 2003-07-04 09:05:00, \"The tower\", \"Paris\", \"Family\", \"Favorites\"", output);
		// The newline right after "Song" checks that an image in no folder prints no folder
		// columns.
		Assert.Contains("C:\\Music\\song.mp3,   4,    audio,  online, 2003-07-06 08:00:00,  \"Song\"\n", output);
		Assert.Contains("C:\\Work\\card.psd,   5, creation, offline,", output);
	}

	[Fact]
	public void UnformattedWithSemicolonsAndEditedPaths()
	{
		Assert.Contains("C:\\Photos\\Edited\\eiffel.jpg;1;photo;online;2003-07-04 09:05:00;\"The tower\";\"Paris\";\"Family\";\"Favorites\"\n",
			Tool("/if-print /ed /uf /ss " + Helpers.MakeCatalog(dir)));
	}

	[Fact]
	public void IfDumpStrandedListsOnlyFoldersNoLongerInTheCatalog()
	{
		string output = Tool("/if-dump /strnd \"" + Helpers.MakeCatalog(dir) + "\"");
		// street.avi keeps its folder id 99 because no folder in the catalog has that id;
		// eiffel.jpg shows a count of 0.
		Assert.Contains("street.avi,   3,        1,  online, 2003-07-04 11:00:00, \"Street\",  99\n", output);
		Assert.Contains("eiffel.jpg,   1,        0,  online, 2003-07-04 09:05:00, \"The tower\"\n", output);
	}

	[Fact]
	public void XmlIsWellFormed()
	{
		string output = Tool("/fa-print /if-dump /xml \"" + Helpers.MakeCatalog(dir) + "\"");
		XmlDocument doc = new XmlDocument();
		// Text such as the table-building message can come before the XML, so parsing starts at
		// the root element.
		doc.LoadXml(output.Substring(output.IndexOf("<psatool>")));
		Assert.Equal(9, doc.SelectNodes("/psatool/FolderAttrsPrint/folder").Count);
		Assert.Equal("2", doc.SelectSingleNode("//file[@name='street.avi']/folderids/folderid").InnerText);
	}

	[Fact]
	public void TablesAreBuiltOnceAndRebuiltOnRb()
	{
		string catalog = Helpers.MakeCatalog(dir);
		Assert.Contains("Building relational tables", Tool("/fa-print " + catalog));
		// The stored attributes change behind the tool's back; the next run must reuse its built
		// tables and show the old name, and only /rb picks up the change.
		Helpers.Sql(dir, "UPDATE FolderTable SET fFolderAttributes=X'00050000' WHERE fFolderId=2;");
		string stale = Tool("/if-print " + catalog);
		Assert.DoesNotContain("Building", stale);
		Assert.Contains("\"Paris\", \"Family\"", stale);
		Assert.Contains("\"Paris (Email Share)\", \"Family\"", Tool("/if-print /rb " + catalog));
	}

	[Fact]
	public void LastCatalogIsRemembered()
	{
		string catalog = Helpers.MakeCatalog(dir);
		Tool("/fa-print " + catalog);
		Assert.Equal(Path.Combine(dir, catalog), File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "LastCat.txt")).Trim());
		// Run without a catalog argument, the tool falls back to the catalog remembered in
		// LastCat.txt.
		Assert.Contains("\"Day Note\"", Tool("/fa-print"));
	}

	[Fact]
	public void UsageErrorsAreReported()
	{
		string catalog = Helpers.MakeCatalog(dir);
		Assert.Contains("**Unrecognized option \"bogus\"", Tool("/bogus " + catalog));
		Assert.Contains("**Missing options", Tool(catalog));
		Assert.Contains("not found or unreadable", Tool("/fa-print missing.welratix"));
	}

	// The rules beneath: the encoded folder ids and attribute bytes.
	[Fact]
	public void DecodeFoldersReadsLittleEndianIdsAndSkipsEmptySlots()
	{
		// The bytes form three 4-byte little-endian slots: 2,0,0,0 gives 2, the all-zero slot is
		// skipped, and 0,1,0,0 gives 256.
		ArrayList ids = ImageFolders.DecodeFolders(new byte[] { 2, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0 });
		Assert.Equal(new object[] { 2, 256 }, ids.ToArray());
	}

	[Fact]
	public void EnumFoldersReportsEveryImageInOrderAndStopsWhenAsked()
	{
		ImageFolders imageFolders = new Normalizer(new OdbcConnector(Path.Combine(dir, Helpers.MakeCatalog(dir)))).ImageFolders;
		ArrayList seen = new ArrayList();
		// The range is 2 to 5, but the callback returns false at id 4, so 5 is never reported; the
		// counts are the folders found for each image.
		imageFolders.EnumFolders((param, id, folderIds) => { seen.Add(id + ":" + folderIds.Count); return id < 4; }, null, 2, 5);
		Assert.Equal(new object[] { "2:1", "3:2", "4:0" }, seen.ToArray());
	}

	[Fact]
	public void EnumAttributesDecodesTypeAndCategory()
	{
		FolderAttributes attributes = new Normalizer(new OdbcConnector(Path.Combine(dir, Helpers.MakeCatalog(dir)))).FolderAttributes;
		ArrayList seen = new ArrayList();
		// Only folders 8 and 9 are requested; the type enum is cast to int for comparison.
		attributes.EnumAttributes((param, fid, type, cat, raw) => { seen.Add(fid + ":" + (int)type + ":" + cat); return true; }, null, 8, 9);
		Assert.Equal(new object[] { "8:0:Share", "9:5:0" }, seen.ToArray());
	}
}
