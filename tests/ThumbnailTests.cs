using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using WelratixThumbnailTool;
using Xunit;

public class ThumbnailTests
{
	readonly string dir = Helpers.TempDir();

	// A cache from stubs/make_cache.py: image 1 at widths 320, 160, 80 (records 0-2), image 2 at 160, 80, image 7 at 320.
	string MakeCache()
	{
		foreach (int width in new[] { 320, 160, 80 })
			new Bitmap(width, width * 3 / 4).Save(Path.Combine(dir, width + ".jpg"), ImageFormat.Jpeg);
		Helpers.Exec("python3", "\"" + Path.Combine(Helpers.Root, "stubs", "make_cache.py") + "\" tn.cache 1:320.jpg 1:160.jpg 1:80.jpg 2:160.jpg 2:80.jpg 7:320.jpg", dir);
		return "tn.cache";
	}

	string Tnx(string args) { return Helpers.Run("WelratixThumbnailTool.exe", args, dir); }
	string[] Written() { return Array.ConvertAll(Directory.GetFiles(Path.Combine(dir, "tnx")), Path.GetFileName); }

	[Fact]
	public void WithoutCatalogOnlyTheWidestIsWritten()
	{
		// Only each image's widest record is written, named id-width: image 1 at 320, image 2 at
		// 160 and image 7 at 320.
		Assert.Contains("Wrote 3 thumbnails", Tnx(MakeCache()));
		Assert.Equal(new[] { "1-320.jpg", "2-160.jpg", "7-320.jpg" }, Written().OrderBy());
		// The thumbnail is written byte for byte as it was stored.
		Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "160.jpg")), File.ReadAllBytes(Path.Combine(dir, "tnx", "2-160.jpg")));
	}

	[Fact]
	public void AllWritesEveryThumbnail()
	{
		// All six records are written.
		Assert.Contains("Wrote 6 thumbnails", Tnx("/a " + MakeCache()));
	}

	[Fact]
	public void WidthsWriteThoseWidths()
	{
		Tnx("/w 160 80 " + MakeCache());
		// Image 7 has no 160 or 80 record, so nothing is written for it.
		Assert.Equal(new[] { "1-160.jpg", "1-80.jpg", "2-160.jpg", "2-80.jpg" }, Written().OrderBy());
		// A cache whose name starts with a digit is not read as a width.
		File.Copy(Path.Combine(dir, "tn.cache"), Path.Combine(dir, "2004.cache"));
		// Only images 1 and 2 have a 160 record.
		Assert.Contains("Wrote 2 thumbnails", Tnx("/w 160 2004.cache"));
	}

	[Fact]
	public void CatalogNamesAndTagsTheFiles()
	{
		Tnx(MakeCache() + " " + Helpers.MakeCatalog(dir));
		// Images 1 and 2 take their names from the catalog. Image 7 keeps its number.
		Assert.Equal(new[] { "7-320.jpg", "bridge-160.jpg", "eiffel-320.jpg" }, Written().OrderBy());
		string meta = Helpers.Exec("exiv2", "-pa tnx/eiffel-320.jpg", dir);
		Assert.Matches(@"Keywords +String +5  Paris\n.*Keywords +String +6  Family\n", meta);
		Assert.DoesNotContain("Favorites", meta);
		Assert.Matches(@"Exif.Photo.DateTimeOriginal +Ascii +20  2003:07:04 09:05:00", meta);
		Assert.Matches(@"Iptc.Application2.DateCreated +Date +8  2003-07-04", meta);
		Assert.Matches(@"Iptc.Application2.Caption +String +9  The tower", meta);
		// These match the 240-pixel-high bitmap stored for image 1 at 320.
		Assert.Matches(@"PixelXDimension +Short +1  320\n.*PixelYDimension +Short +1  240", meta);
		Assert.Matches(@"DateTimeOriginal +Ascii +20  2003:07:05 12:00:00", Helpers.Exec("exiv2", "-pa tnx/bridge-160.jpg", dir));
	}

	[Fact]
	public void ArgumentErrorsAreReported()
	{
		string cache = MakeCache();
		Assert.Contains("**Cache not specified", Tnx(""));
		Assert.Contains("is not a valid WELRATIX thumbnail cache", Tnx("160.jpg"));
		Assert.Contains("**The /w and /a options can not be used together", Tnx("/a /w 80 " + cache));
		Assert.Contains("**One or more width parameters is needed with the /w option", Tnx("/w " + cache));
		// A file of zeros gets a different message than a JPEG does.
		File.WriteAllBytes(Path.Combine(dir, "zero.cache"), new byte[300 * 1024]);
		Assert.Contains("is not a thumbnail cache", Tnx("zero.cache"));
	}

	// The rules beneath: the cache's records and the JPEG markers
	[Fact]
	public void IndexGroupsRecordsByImage()
	{
		TnIndex index = new TnIndex(Path.Combine(dir, MakeCache()));
		// Three images (1, 2 and 7) give three groups, whatever their record counts.
		Assert.Equal(3, index.Count);
		foreach (TnIndex.TnGroup group in index)
			if (group.Id == 1)
				Assert.Equal(new uint[] { 320, 160, 80 }, Array.ConvertAll(group.Thumbnails.ToArray(), t => ((TnIndex.TnInstance)t).Width));
	}

	[Fact]
	public void BadJpegMarkersAreRefused()
	{
		// Moving field 52 by one byte loses the marker, and shrinking field 56 by one gives a bad
		// size.
		Assert.StartsWith("**Thumbnail not found at offset", Corrupt(52, 1));
		Assert.StartsWith("**Thumbnail has an invalid size of", Corrupt(56, -1));
	}

	// Moves a field of the first record (image 1 at 320) and reads that thumbnail
	string Corrupt(int field, int delta)
	{
		byte[] data = File.ReadAllBytes(Path.Combine(dir, MakeCache()));
		string cache = Path.Combine(dir, field + ".cache");
		// Adds delta to the 32-bit int at byte 48 + field, in the machine's byte order.
		BitConverter.GetBytes(BitConverter.ToInt32(data, 48 + field) + delta).CopyTo(data, 48 + field);
		File.WriteAllBytes(cache, data);
		TnIndex index = new TnIndex(cache);
		foreach (TnIndex.TnGroup group in index)
			if (group.Id == 1)
				return Record.Exception(() => index.GetThumbnailData((TnIndex.TnInstance)group.Thumbnails[0])).Message;
		return null;
	}
}

static class Sorting
{
	/// <summary>
	/// An ordinal sort puts "1-320" before "1-80" and digits before letters, whatever the culture.
	/// The array is sorted in place and returned.
	/// </summary>
	public static string[] OrderBy(this string[] names) { Array.Sort(names, StringComparer.Ordinal); return names; }
}
