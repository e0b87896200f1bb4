using	System;
using	System.IO;
using	System.Text;
using	System.Collections;
using	System.Data;

using	WELRATIXUtils;

namespace	WelratixThumbnailTool
{
	// Program layout
	class ThumbnailExtractor
	{
		// The catalog to work on
		private static Hashtable folders = null;
		private static Hashtable images = null;
		private static IConnector connect = null;
		private static Normalizer norm = null;
		private static string catalog;

		// The thumbnail cache file to extract from
		private static string cache;
		private static TnIndex tnIndex;

		private static bool all = false;
		private static int wrote = 0;
		private static string word = "largest";

		// A collection of filenames used
		private static Hashtable fileNames = new
			Hashtable(new CaseInsensitiveHashCodeProvider(),
			new CaseInsensitiveComparer());

		// Specific widths to extract, always considered along with
		// all other heuristics.
		private static ArrayList widths = new ArrayList(3);

		// True to connect to WELRATIX via OLE DB instead of ODBC
		static private bool useOledb = false;

		// This class holds in memory a description of folders in order
		// to allow faster assignment of keyword lists to images
		private class Folder
		{
			public int parent;
			public FolderAttributes.FolderCategory category;
			public FolderAttributes.FolderType type;
			public string name;
		}

		// This class holds the data related to a WELRATIX image we need to
		// cache in memory for each image that may have a thumbnail
		private class Image
		{
			public string caption;
			public string fname;
			public DateTime date;
			public Folder[] folders; // The enclosing folders
		}

		// Main entry point

		[STAThread]
		static void Main(string[] args)
		{
			// Nothing else runs when the arguments are rejected or help was asked for, so no
			// console setup or catalog access happens.
			if (!ParseArgs(args))
				return;

			try
			{
				WinConsole.Initialize();

				// Open the catalog if we got one
				if (catalog != null && catalog.Length > 0)
				{
					// /oledb only picks the provider. Both connectors are used only through
					// IConnector from here on.
					if (useOledb)
						connect = new OleDbConnector(catalog);
					else
						connect = new OdbcConnector(catalog);
					norm = new Normalizer(connect);
					norm.UseConsole = true;

					// Rebuild our relational database if necessary
					if (!General.CheckCatalogVersion(connect))
					{
						Console.Error.WriteLine("**Only WELRATIX version 2 is supported");
						return;
					}

					Console.WriteLine("Building relational tables");
					// The relational folder attributes must exist before LoadFolders, whose query
					// joins xFolderAttributes.
					norm.RebuildFolderAttributes(0, int.MaxValue);
					Console.Write(Console.Out.NewLine);

					// Folders load first because LoadImages looks up each image's parent folders
					// in the folders table.
					LoadFolders();
					LoadImages();
				}
				else
					Console.WriteLine("No WELRATIX catalog provided");

				Console.WriteLine("Analyzing thumbnail cache");

				// Build up an index of thumbnails in the cache file
				tnIndex = new TnIndex(cache);

				// Let's extract those thumbnails!
				CreateThumbnails();
			}
			catch (ApplicationException ax)
			{
				Console.Error.WriteLine(Console.Out.NewLine + ax.Message);
				Console.Error.WriteLine(Console.Out.NewLine + ax);
			}
			catch(Exception e)
			{
				Console.Error.WriteLine(Console.Out.NewLine + e);
			}
		}

		// Turn the cache diregory into image files containing the actual thumbnails

		private static void CreateThumbnails()
		{
			// The spinner is redrawn in place, so the number of characters it writes must match
			// the cursor step back below.
			char[] spinner = { '|', '/', '-', '\\' }; // ASCII spinner
			uint max;
			Coord pos;
			int perc;

			// "|  %0  " reserves the seven characters that each progress update overwrites.
			Console.Write("\nExtracting {0} thumbnails for {1:#,#} images\n" +
				"This may take a while  |  %0  ", word, tnIndex.Count);

			// Create the tnx directory in which the thumbnails will be stored
			Directory.CreateDirectory("tnx");

			int i = 0;
			// A group holds every cached size for one image id. The three branches pick which
			// sizes to write: all of them, only the /w widths, or only the widest.
			foreach (TnIndex.TnGroup group in tnIndex)
			{
				// Decide which thumbnails to extract

				if (all)
				{
					foreach (TnIndex.TnInstance instance in group.Thumbnails)
						WriteThumbnail(group.Id, instance);
				}
				else if (widths.Count > 0)
				{
					// See if the /w flag was passed
					foreach (TnIndex.TnInstance instance in group.Thumbnails)
					{
						if (widths.Contains(instance.Width))
							WriteThumbnail(group.Id, instance);
					}
				}
				else
				{
					// No /w flag, so write only the max
					max = ((TnIndex.TnInstance)group.Thumbnails[0]).Width;
					// Ties at the maximum width are all written, because the next loop compares by
					// equality.
					for (int j = 1; j < group.Thumbnails.Count; j++)
					{
						if (((TnIndex.TnInstance)group.Thumbnails[j]).Width > max)
							max = ((TnIndex.TnInstance)group.Thumbnails[j]).Width;
					}

					foreach (TnIndex.TnInstance instance in group.Thumbnails)
					{
						if (instance.Width == max)
							WriteThumbnail(group.Id, instance);
					}
				}

				// This is a very expensive unbuffered write so we only
				// do it every 30 iterations or so
				if (++i % 30 == 0 || i == tnIndex.Count) // Write update every 30 or on the last pass
				{
					// Output a "spinner" so it looks like we're doing something
					pos = WinConsole.CursorPosition;
					// Steps back over the seven characters written last time: one spinner
					// character, two spaces, '%' and a three-wide percentage.
					pos.X -= 7;
					WinConsole.CursorPosition = pos;
					// For example, 60 of 200 groups gives 30, printed as "%30 ".
					perc = (int)(((float)i / tnIndex.Count) * 100);
					// The spinner character changes only once per update, because i / 30 goes up
					// by one every 30 groups.
					Console.Write("{0}  %{1,-3}", spinner[(i / 30) % spinner.Length], perc);
				}
			}
			Console.WriteLine("\nWrote {0:#,#} thumbnails", wrote);
		}

		/// <summary>
		/// Writes one thumbnail to tnx and counts it in wrote. Metadata is added only when the
		/// catalog knows the image id.
		/// </summary>
		private static void WriteThumbnail(int id, TnIndex.TnInstance tni)
		{
			string file;
			Image pimg = null;

			// Get the original WELRATIX image file if it exists
			if (images != null && images.Contains(id))
			{
				pimg = (Image)images[id];
				// Names take the form "<original name without extension>-<width>", for example
				// "IMG_0012-320".
				file = String.Format("{0}-{1}",
					Path.GetFileNameWithoutExtension(pimg.fname), tni.Width);
			}
			else
			{
				// We can't identify the original image date, so let's
				// call them after the image group
				file = String.Format("{0}-{1}", id, tni.Width);
			}

			// Ensure unique name (if /w option is passed, it can be easy to
			// duplicate a filename)
			if (fileNames.ContainsKey(file))
			{
				fileNames[file] = (int)fileNames[file] + 1;
				file = file + " (" + fileNames[file] + ")";
			}
			else
				fileNames[file] = 1;

			// Create a thumbnail file
			string path = "tnx\\" + file + ".jpg";
			// GetThumbnailData throws if the JPEG markers do not match. The file is not created
			// then, and the exception reaches Main.
			byte[] tnbyte = tnIndex.GetThumbnailData(tni);
			// File.Create overwrites a file of the same name left by an earlier run.
			FileStream fpout = File.Create(path);
			fpout.Write(tnbyte, 0, tnbyte.Length);
			fpout.Close();

			if (pimg != null)
			{
				// Metadata is written into the JPEG that was just saved, so the file must be
				// closed first.
				MetaData md = new MetaData(path);

				try
				{
					// Set relevant metadata

					// All categories as keywords.
					// Passing duplicates if fine - Exiv2 ignores them.
					// We can't use folder attributes for this because
					// they do not account for "Category Row" values
					foreach (Folder f in pimg.folders)
					{
						// Only FAT_DEFAULT folders become keywords, so special folder types are
						// not tagged.
						if (f.type == FolderAttributes.FolderType.FAT_DEFAULT)
							md.AddMeta("Iptc.Application2.Keywords", f.name);
					}

					// Get the date from the image
					string date, time, datex;
					// Dates from 1900 or earlier are treated as unset, and no date tags are
					// written for them.
					if (pimg.date.Year > 1900)
					{
						date = pimg.date.ToString("yyyy-M-d");
						// zzz adds the local UTC offset, for example 14:5:9+02:00.
						time = pimg.date.ToString("H:m:szzz");
						// EXIF date format: colons in the date and zero-padded fields, for example
						// 2003:07:04 09:05:00.
						datex = pimg.date.ToString("yyyy:MM:dd HH:mm:ss");
						md.ModifyMeta("Iptc.Application2.DateCreated", date);
						md.ModifyMeta("Iptc.Application2.TimeCreated", time);
						md.ModifyMeta("Exif.Photo.DateTimeOriginal", datex);
						md.ModifyMeta("Exif.Photo.DateTimeDigitized", datex);
					}

					// Set the caption
					if (pimg.caption != null && pimg.caption.Length > 0)
					{
						md.ModifyMeta("Iptc.Application2.Caption", pimg.caption);
						md.ModifyMeta("Exif.Image.ImageDescription", pimg.caption);
					}

					// Update the EXIF information for the time we are
					// doing this
					string datem = DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss");
					md.ModifyMeta("Exif.Image.DateTime", datem);
					// The pixel dimensions are written as unsigned shorts, so widths and heights
					// have to fit in 16 bits.
					md.ModifyMeta("Exif.Photo.PixelXDimension", tni.Width.ToString(),MetaData.TypeId.unsignedShort);
					// Height comes from the width lookup in TnInstance. It is 0 for any width
					// other than 320, 160 or 80.
					md.ModifyMeta("Exif.Photo.PixelYDimension", tni.Height.ToString(),MetaData.TypeId.unsignedShort);
					md.SaveChanges();
				}
				catch (ApplicationException ax)
				{
					Console.Error.WriteLine(Console.Out.NewLine + ax.Message);
					Console.Error.WriteLine(Console.Out.NewLine + ax);
				}
				finally
				{
					// Dispose runs even after a failure, so the metadata handle on the file is
					// always released.
					md.Dispose();
				}
			}

			// This counter feeds the final "Wrote" total. It also counts files whose metadata
			// failed.
			wrote++;
		}

		// Cache a catalog's images in memory
		private static void LoadImages()
		{
			// The images table is loaded only once. Later calls reuse it.
			if (images != null)
				return;

			IDataReader reader = null;
			IDbConnection conn = null;
			IDbCommand cmd = null;

			try
			{
				conn = connect.NewConnection();

				// Get a count of the images
				string count = "SELECT COUNT(fImageId) FROM ImageTable;";
				cmd = conn.CreateCommand();
				cmd.CommandText = count;
				cmd.Connection = conn;
				conn.Open();

				// The count only sizes the hashtable up front. The rows are read afterwards.
				int imageCount = (int)cmd.ExecuteScalar();
				images = new Hashtable(imageCount);

				// Images can have aliases that show up in multiple folders.
				// Because each has a thumbnail, several versions would be
				// extracted if we simply looped through the catalog however.
				// As such we merge folder values and limit an original
				// image to the highest resolution representative.

				string load = "SELECT it.fImageId, it.fImageCaption, "
					+ "it.fImageOriginalFileName, it.fOriginalMetadataDate, "
					+ "it.fOriginalMediaFileDate, it.fFolderInfoArray "
					+ "FROM ImageTable AS it "
					+ "WHERE it.fImageAttributes=0 OR it.fImageAttributes=1 "
					+ "OR it.fImageAttributes=16 OR it.fImageAttributes=32;";
				cmd.CommandText = load;
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					Image img = new Image();
					// If an id appears more than once, the later row replaces the earlier one.
					images[reader.GetInt32(0)] = img;
					img.caption = GetStringProp(reader, 1);

					// Image info
					img.fname = GetStringProp(reader, 2);
					img.date = reader.GetDateTime(3);

					// Allow for images with the wrong creation/
					// metadata dates. It sucks, but we don't mess with
					// actually updating the files.
					if (img.date.Year < 1900)
						img.date = reader.GetDateTime(4);

					// 1. Get the byte[] containing the parent folders
					// 2. Get an ArrayList of parent folder ids
					// 3. Get an array of corresponding Folder object pointers
					// 4. Put the Folder object pointers in a Folder[]
					// array that is the exact same length of the
					// ArrayList so we can go through it in the same order
					long length = reader.GetBytes(5, 0, null, 0, 0);
					byte[] val = new byte[length];
					reader.GetBytes(5, 0, val, 0, (int)length);
					ArrayList ids = ImageFolders.DecodeFolders(val);
					// The array is filled in the decoded order.
					int i = 0;
					img.folders = new Folder[ids.Count];
					foreach (int id in ids)
						img.folders[i++] = (Folder)folders[id];
				}
			}
			finally
			{
				// Each resource is disposed only if it was created, so a failure part way through
				// still releases what was opened.
				if (reader != null)
					reader.Dispose();
				if (cmd != null)
					cmd.Dispose();
				if (conn != null)
					conn.Dispose();
			}
		}

		// Get a string value from a reader, trimmed of trailing spaces and
		// zeroed out if no usable data is found

		private static string GetStringProp(IDataReader reader, int ordinal)
		{
			if (!reader.IsDBNull(ordinal))
			{
				string result = reader.GetString(ordinal);
				result = result.TrimEnd('\0');
				// Empty or all-NUL values come back as null, which callers test for.
				if (result.Length > 0)
					return result;
			}
			return null;
		}

		// Cache a catalog's folders in memory

		private static void LoadFolders()
		{
			// The folders table is loaded only once. Later calls reuse it.
			if (folders != null)
				return;

			IDataReader reader = null;
			IDbConnection conn = null;
			IDbCommand cmd = null;

			try
			{
				conn = connect.NewConnection();

				// Get a count of the number of folders in the catalog
				string count = "SELECT COUNT(fFolderId) FROM FolderTable;";
				cmd = conn.CreateCommand();
				cmd.CommandText = count;
				cmd.Connection = conn;
				conn.Open();

				// Load all of the folder records
				int folderCount = (int)cmd.ExecuteScalar();
				folders = new Hashtable(folderCount);
				string load = "SELECT ft.fFolderId, ft.fFolderName, "
					+ "ft.fParentFolderId, ft.fDateTimeLow, fa.fFolderType, "
					+ "fa.fFolderCategory "
					+ "FROM FolderTable AS ft "
					+ "LEFT JOIN xFolderAttributes AS fa ON fa.fFolderId=ft.fFolderId;";
				cmd.CommandText = load;
				reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					Folder f = new Folder();
					// Columns 4 and 5 come from a LEFT JOIN, so GetByte needs an attribute row for
					// every folder.
					f.parent = reader.GetInt32(2);
					f.type = (FolderAttributes.FolderType)
						reader.GetByte(4);
					f.category = (FolderAttributes.FolderCategory)
						reader.GetByte(5);

					// New date and import folder handling
					// Some categories get a display name built from the stored name and date,
					// because their stored name alone is not descriptive.
					switch (f.category)
					{
						case FolderAttributes.FolderCategory.DayNote:
							f.name = "Day Note";
							break;
						case FolderAttributes.FolderCategory.Import:
							// Import folders with a blank, or all-NUL, name are labelled "Import
							// (<date>)" instead.
							string name = reader.GetString(1).TrimEnd('\0');
							if (name.Length < 1)
								f.name = "Import (" + reader.GetDateTime(3) + ")";
							else
								f.name = reader.GetString(1);
							break;
						case FolderAttributes.FolderCategory.Roll:
						case FolderAttributes.FolderCategory.Group:
							f.name = reader.GetString(1) + " (" +
								reader.GetDateTime(3) + ")";
							break;
						case FolderAttributes.FolderCategory.Share:
							f.name = reader.GetString(1) + " (Email Share)";
							break;
						default:
							f.name = reader.GetString(1);
							break;
					}

					folders[reader.GetInt32(0)] = f;
				}
			}
			finally
			{
				if (reader != null)
					reader.Dispose();
				if (cmd != null)
					cmd.Dispose();
				if (conn != null)
					conn.Dispose();
			}
		}

		// Parse the command line arguments.

		private static bool ParseArgs(string[] args)
		{
			// A cache file is required, so running with no arguments prints the usage text.
			if (args.Length == 0) {
				Console.Error.WriteLine("**Cache not specified");
				PrintUsage();
				return false;
			}

			// Check for a catalog and a cache.
			string catalog = "";
			string cache = "";

			// Files are taken from the end of the list: up to two trailing arguments that are not
			// options and contain a dot.
			int i = args.Length;
			if (i > 0 && !args[i - 1].StartsWith("/") && !args[i - 1].StartsWith("-")
				&& args[i - 1].LastIndexOf('.') > 0)
			{
				// The last argument is provisionally the cache.
				cache = Path.GetFullPath(args[i - 1]);
				i--;

				ThumbnailExtractor.cache = cache;
				if (!File.Exists(cache)) {
					Console.Error.WriteLine("**File \"{0}\" not found or unreadable", cache);
					PrintUsage();
					return false;
				}
			}
			// A second trailing file means the usage order "cache catalog" was given, so the two
			// names are swapped below.
			if (i > 0 && !args[i - 1].StartsWith("/") && !args[i - 1].StartsWith("-")
				&& args[i - 1].LastIndexOf('.') > 0)
			{
				catalog = Path.GetFullPath(args[i - 1]);
				i--;

				if (!File.Exists(catalog)) {
					Console.Error.WriteLine("**File \"{0}\" not found or unreadable", catalog);
					PrintUsage();
					return false;
				}

				// After the swap, cache is the second-to-last argument and catalog is the last
				// one.
				ThumbnailExtractor.cache = catalog;
				ThumbnailExtractor.catalog = cache;
			}

			if (ThumbnailExtractor.cache != null && ThumbnailExtractor.cache.Length > 0)
			{
				FileInfo fi = new FileInfo(ThumbnailExtractor.cache);
				// Anything under 256 KB (262,144 bytes) is rejected before it is parsed.
				if (fi.Length < (256 * 1024))
				{
					Console.Error.WriteLine("**File \"{0}\" is not a valid WELRATIX thumbnail cache", ThumbnailExtractor.cache);
					PrintUsage();
					return false;
				}
			}

			if (ThumbnailExtractor.catalog != null && ThumbnailExtractor.catalog.Length > 0)
			{
				FileInfo fi = new FileInfo(ThumbnailExtractor.catalog);
				if (fi.Length < (256 * 1024))
				{
					Console.Error.WriteLine("**File \"{0}\" is not a valid WELRATIX catalog", ThumbnailExtractor.catalog);
					PrintUsage();
					return false;
				}
			}

			// Check for options

			for (int j = 0; j < i; )
			{
				// Any bare word among the options is rejected, including a third file name.
				if (!args[j].StartsWith("/") && !args[j].StartsWith("-"))
				{
					Console.Error.WriteLine("**Unrecognized option \"{0}\"", args[j]);
					PrintUsage();
					return false;
				}

				// "/" and "-" prefixes work the same way, and matching ignores case.
				string opt = args[j++].Substring(1).ToLower();

				switch (opt) {
					case "a":
						if (widths.Count > 0)
						{
							Console.Error.WriteLine("**The /a and /w options can not be used together");
							PrintUsage();
							return false;
						}
						all = true;
						word = "all";
						break;
					case "w":
						if (all)
						{
							Console.Error.WriteLine("**The /w and /a options can not be used together");
							PrintUsage();
							return false;
						}
						// GetWidths reads as many numeric arguments as follow /w.
						GetWidths(args, i, ref j);
						if (widths.Count == 0)
						{
							Console.Error.WriteLine("**One or more width parameters is needed with the /w option");
							PrintUsage();
							return false;
						}
						break;
					case "oledb":
						useOledb = true;
						break;
					case "help":case "?":
						PrintUsage();
						return false;
					default:
						Console.Error.WriteLine("**Unrecognized option \"{0}\"", opt);
						PrintUsage();
						return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Reads the widths that follow /w until it reaches a non-numeric argument or the end of
		/// the first scan arguments, which leave out the files, and builds the "width 320, 160" wording.
		/// </summary>
		private static void GetWidths(string[] args, int scan, ref int pos)
		{
			// Only the first character is tested. UInt32.Parse then needs the whole argument to be
			// a number.
			while(pos < scan && Char.IsNumber(args[pos], 0))
			{
				widths.Add(UInt32.Parse(args[pos]));

				// Add to the human readable word
				if (word.Equals("largest"))
					word = "width ";
				else
					word += ", ";
				word += args[pos];

				pos++;
			}
		}

		// Print usage information
		private static void PrintUsage()
		{
			// Usage text only. Nothing is checked here.
			Console.Write(Console.Out.NewLine);
			Console.WriteLine("PSAtnx v1.1 (c) 2004 Dalmera Labs" + Console.Out.NewLine);
			Console.WriteLine("A utility for extracting cached thumbnails from WELRATIX 2. If a catalog is");
			Console.WriteLine("also provided, the thumbnails will be named and assigned relevant IPTC");
			Console.WriteLine("and EXIF metadata. Thumbnails are created in the \"tnx\" subdirectory.");
			Console.WriteLine("If no catalog if specified, thumbnails will not be given meaningful");
			Console.WriteLine("names or metadata. By default only the highest resolution thumbnail is");
			Console.WriteLine("extracted for each original image." + Console.Out.NewLine);

			Console.WriteLine("Usage: psatnx [options] [drive:][path]cache_file [[drive:][path]catalog_file]" + Console.Out.NewLine);
			Console.WriteLine("    /a         Extract all thumbnails, not just highest resolution");
			Console.WriteLine("    /w num     Extract thumbnails with width 320, 160, or 80 pixels");

			Console.WriteLine(Console.Out.NewLine);
			Console.WriteLine("Example: psatnx tn.4.cache \"My Catalog.welratix\"");
		}
	}
}
