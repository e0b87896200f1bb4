/*
 * Reads a catalog database and lists its folder attributes and the folders each media file belongs
 * to, as aligned text, delimited text or XML on the console. Main turns the command line into
 * static flags and optional Job ranges and remembers the catalog path between runs. It then opens
 * a connector, checks the catalog version and has the Normalizer rebuild its derived tables when
 * they are missing or /rb is given. Next it runs the requested jobs in a fixed order:
 * folder-attribute print, folder-attribute dump, image-folder print, image-folder dump. Every job
 * first calls LoadFolders, which fills the shared folders map once. The job then hands the
 * Normalizer a callback that writes one row or XML element per item, using the same static flags
 * and xmlWriter.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Text;
using System.Xml;
using System.Windows.Forms;


namespace WELRATIXTool
{
	/// <summary>
	/// All state is static and set once in Main. The callbacks passed to the Normalizer read these
	/// fields directly instead of receiving them as parameters.
	/// </summary>
	class CatalogTool
	{
		/// <summary>
		/// Created in Main once the options are parsed. Normalizer uses it, and so do LoadFolders
		/// and the image-folder jobs, each of which opens its own connection from it.
		/// </summary>
		static WELRATIXUtils.IConnector connect = null;               // Database connection object
		/// <summary>
		/// When true, every job and callback writes through xmlWriter and no text tables are
		/// produced.
		/// </summary>
		static bool	showXml = false;                             // Should results be formated as XML
		static bool	useOledb = false;                            // Use OLEDB connection (or ODBC)
		static bool	rebuild = false;                             // Should WELRATIX tables be rebuilt
		static bool	showTagPath = false;                         // Should hierarchical tag paths be shown
		static bool showFilePath = false;                        // Should file paths be shown
		static bool showEdits = false;                           // Should edited paths be shown
		static bool	unformated = false;                          // Produce text table display
		static bool showStranded = false;                        // Show cloned folders no longer present
		/// <summary>
		/// Placed between columns in both text layouts, and also at the start of each folder entry
		/// appended to an image row. XML output ignores it.
		/// </summary>
		static string	separator = ",";                         // Column separator
		/// <summary>
		/// For this field and the next three, null means the job was not requested. Otherwise the
		/// Job holds the range GetRange parsed after the option.
		/// </summary>
		static Job fa_print = null;                              // Folder attribute printing description
		static Job if_print = null;                              // Image folders printing description
		static Job fa_dump = null;                               // Folder attribute dump description
		static Job if_dump = null;                               // Image folders dump description
		/// <summary>
		/// Exists only when /xml is given. The callbacks write to it without a null check, so they
		/// must not use it unless showXml is set.
		/// </summary>
		static XmlTextWriter xmlWriter = null;                   // XML formatter
		/// <summary>
		/// Built in Main from connect. The jobs call its table rebuild and enumeration members.
		/// </summary>
		static WELRATIXUtils.Normalizer norm = null;                  // Normalizer for the catalog
		/// <summary>
		/// Maps an int folder id to a boxed Folder. It stays null until the first LoadFolders call
		/// and is reused by every later job in the run.
		/// </summary>
		static Hashtable folders = null;                         // Folders map
		/// <summary>
		/// Kept next to the executable and holds one line, the full path of the last catalog that
		/// was found on disk.
		/// </summary>
		static string lastCatFile = Application.StartupPath + "\\LastCat.txt";  // Path to the last used catalog file

        // Structure that describes a printing or dumping job.
        // Jobs can specify if start and end to list folders and file attributes.
        private class Job
        {
            /// <summary>
            /// Both bounds are inclusive ids. An option with no numbers gets 0 here and
            /// Int32.MaxValue as its end.
            /// </summary>
            public int start;		    // Where ids listing should start
            /// <summary>
            /// The end bound is included in the range, so a start equal to the end selects exactly
            /// one id.
            /// </summary>
            public int end;             // Where ids listing should end
        }

        // Represents a folder and its various WELRATIX attributes like type and category
        private struct Folder
        {
            /// <summary>
            /// A parent of 0 ends every path walk in this class, so 0 acts as the root marker.
            /// </summary>
            public int parent;                              // Id of the parent folder
            public WELRATIXUtils.FolderAttributes.FolderCategory category; // Folder category
            public WELRATIXUtils.FolderAttributes.FolderType	type; // Folder type
            /// <summary>
            /// Built in LoadFolders. Depending on category it may carry a date or a fixed suffix,
            /// not just the stored name.
            /// </summary>
            public string name;                             // Folder name
        }

        // Supported types of media
        enum TypeNames { photo, video, audio, creation }


        /// <summary>
        /// Entry point. It resolves the catalog, parses options, prepares the connection and
        /// tables, and opens the XML root before running the jobs. Errors during the run are
        /// reported on stderr and are not rethrown.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Remains null when the command line names no catalog, which sends control to the
            // LastCat.txt fallback below.
            string catalog = null;
            // Counts the leading arguments that are options or range numbers. It drops by one when
            // the last argument is taken as the catalog, so option parsing never reads the
            // catalog.
            int scan = args.Length;

            // Assume that the optional catalog is the last argument
            if (args.Length > 0 && 
                !args[args.Length - 1].StartsWith("/") && 
                !args[args.Length - 1].StartsWith("-") &&
                args[args.Length - 1].LastIndexOf('.') > 0)
            {
                // The last argument counts as a catalog only if it has no / or - prefix and has a
                // dot after its first character. For example, "My Catalog.welratix" qualifies,
                // while "100" and "/xml" do not.
                catalog = Path.GetFullPath(args[args.Length-1]);
                scan--;
            }

            // File.Exists returns false for null, so a missing name and a non-existent file both
            // take the else branch.
            if (File.Exists(catalog))
            {
                // CreateText overwrites any earlier contents, so only the latest catalog found on
                // disk is remembered.
                StreamWriter sw = File.CreateText(lastCatFile);
                sw.WriteLine(catalog);
                sw.Close();
            }
            else
            {
                // A missing LastCat.txt and a catalog file that does not exist both end up in the
                // catch below, which prints the matching message.
                try
                {
                    // If no catalog is specified use the last one
                    if (catalog == null || catalog.Length == 0)
                    {
                        // Only the first line is read, matching the single line written above.
                        StreamReader sr = File.OpenText(lastCatFile);
                        catalog = sr.ReadLine();
                        sr.Close();
                    }

                    // Ony use file that exists
                    if (!File.Exists(catalog))
                    {
                        // Thrown only to reach the shared error handling in the catch block.
                        throw new ApplicationException();
                    }
                }
                catch
                {
                    // Separates the case where no catalog name was found at all, which also prints
                    // usage, from a name that points at a missing file.
                    if (catalog == null || catalog.Length == 0)
                    {
                        Console.Error.WriteLine("**Catalog not specified");
                        PrintUsage();
                    }
                    else
                        Console.Error.WriteLine("**Catalog \"{0}\" not found or unreadable", catalog);
                    // Ends the run before any option is parsed or any database work is done.
                    return;
                }
            }

            // True when the only argument was the catalog, or when there were no arguments but
            // LastCat.txt supplied a path.
            if (scan == 0)
            {
                Console.Error.WriteLine("**Missing options");
                PrintUsage();
                return;
            }

            try
            {
                // Parse options
                int range_start = 0;
                // For this variable and range_start, GetRange overwrites the values for every
                // option, so these initial values are never read.
                int range_end = Int32.MaxValue;
                int i = 0;
                // The loop starts at index 0 and stops before the catalog argument, if there was
                // one.
                while (i < scan)
                {
                    // All options start with a '/' or '-'
                    if (!args[i].StartsWith("/") && !args[i].StartsWith("-"))
                    {
                        Console.Error.WriteLine("**Unrecognized option \"{0}\"", args[i]);
                        PrintUsage();
                        return;
                    }

                    // Scan to the next argument
                    string arg = args[i++].Substring(1).ToLower();
                    // At this point i has already passed the option itself. GetRange then consumes
                    // up to two numeric arguments. For "/if-print 0 100", i moves from 0 to 3 and
                    // the range becomes 0..100. Numbers after a flag such as /xml are consumed
                    // too, but they are discarded.
                    GetRange(args, scan, ref i, out range_start, out range_end);

                    // The option is matched lowercase with its first character removed, so /XML,
                    // -xml and /xml are the same.
                    switch (arg)
                    {
                        case "rb": rebuild = true;	// Rebuild tables
                            break;
                        // /tp and /strnd clear each other, so whichever appears last on the
                        // command line wins.
                        case "tp": showTagPath = true;	// Show tag hierarchy
                            showStranded = false;
                            break;
                        case "strnd": showStranded = true;	// Show stranded (cloned) folders
                            showTagPath = false;
                            break;					
                        case "uf": unformated = true; // Unformated output for easier import in Excel (tab delimited)
                            break;
                        case "fp": showFilePath = true; // Show file paths in logs
                            break;
                        // /ed also sets /fp because the edited path is read from a column that is
                        // only queried when file paths are shown.
                        case "ed": showEdits = true; // Show file edits in logs
                            showFilePath = true;
                            break;
                        case "ss": separator = ";"; // Use semicolon separators instead of commas
                            break;
                        // Repeating a print or dump option replaces its Job, so only the last
                        // range given for that option is used.
                        case "fa-print": fa_print = new Job(); // Print folder attributes table
                            fa_print.start = range_start;
                            fa_print.end = range_end;
                            break;
                        case "if-print": if_print = new Job(); // Print image folders table
                            if_print.start = range_start;
                            if_print.end = range_end;
                            break;
                        case "fa-dump": fa_dump = new Job(); // Dump folder attributes
                            fa_dump.start = range_start;
                            fa_dump.end = range_end;
                            break;
                        case "if-dump": if_dump = new Job(); // Dump image folders
                            if_dump.start = range_start;
                            if_dump.end = range_end;
                            break;
                        case "xml": showXml = true; // Output results in XML
                            break;
                        case "oledb": useOledb = true; // Use ADO and OLEDB to connect to the database
                            break;
                        // Help prints usage and exits even if other options came before it.
                        case "help": // Help
                        case "?": // ? 
                            PrintUsage();
                            return;
                        // The message shows the option without its prefix, lowercased.
                        default: Console.Error.WriteLine("**Unrecognized option \"{0}\"", arg);
                            PrintUsage();
                            return;
                    }
                }


                // Create the catalog connection
                if (useOledb)
                    connect = new WELRATIXUtils.OleDbConnector(catalog);
                else
                    connect = new WELRATIXUtils.OdbcConnector(catalog);

                // Setup conversion tool
                norm = new WELRATIXUtils.Normalizer(connect);
                // Lets the Normalizer report progress on the console while it rebuilds tables.
                norm.UseConsole = true; // Show progress indication

                // Check catalog version
                if (!WELRATIXUtils.General.CheckCatalogVersion(connect))
                {
                    // Checked before the derived tables are touched, so an unsupported catalog is
                    // not modified.
                    Console.Error.WriteLine("**Only WELRATIX version 2 is supported");
                    return;
                }

                // Build relational tables if they don't exist or 
                // if rebuilding is requested
                if (rebuild || !norm.CheckTables())
                {
                    // A rebuild always covers the full id range, whatever ranges were requested
                    // for the jobs.
                    Console.WriteLine("Building relational tables for WELRATIX encoded data");
                    norm.RebuildFolderAttributes(0, Int32.MaxValue);
                    norm.RebuildImageFolders(0, Int32.MaxValue);
					// Starts a new line before any job output.
					Console.Write(Console.Out.NewLine);
                }

                // Create XML outuput if needed
                if (showXml)
                {
                    // Writes straight to the console. With /uf the XML has no indentation;
                    // otherwise each level is indented by four spaces.
                    xmlWriter = new XmlTextWriter(Console.Out);
                    if (unformated)
                    {
                        xmlWriter.Formatting = Formatting.None;
                    }
                    else
                    {
                        xmlWriter.Formatting = Formatting.Indented;
                        xmlWriter.Indentation = 4;
                    }
                    // Namespace support is turned off on the writer.
                    xmlWriter.Namespaces = false;
                    // Separates the XML from earlier console output such as rebuild progress.
                    Console.WriteLine("");

                    // Opening tag
                    xmlWriter.WriteStartElement("psatool");
                }

                // Print folder-attributes table
                if (fa_print != null)
                {
                    // Jobs run in this fixed order, not in the order their options appeared on the
                    // command line.
                    PrintFolderAttributes(fa_print.start, fa_print.end);
                }

                // Dump folder attributes
                if (fa_dump != null)
                {
                    DumpFolderAttributes(fa_dump.start, fa_dump.end);
                }

                // Print images and folders table
                if (if_print != null)
                {
                    PrintImageFolders(if_print.start, if_print.end);
                }

                // Dump image folders
                if (if_dump != null)
                {
                    DumpImageFolders(if_dump.start, if_dump.end);
                }

                // Closing tag for the XML document
                if (showXml)
                {
                    // Closes the root element opened above, after all job elements have been
                    // written inside it.
                    xmlWriter.WriteEndElement();
                }
            }
            catch (ApplicationException aex)
            {
                // Prints the message and then the full exception text, each preceded by a line
                // break.
                Console.Error.WriteLine(Console.Out.NewLine + aex.Message);
                Console.Error.WriteLine(Console.Out.NewLine + aex);
            }
            catch (Exception ex)
            {
                // Any other failure suggests rebuilding the tables, then prints the full
                // exception.
                Console.Error.WriteLine(Console.Out.NewLine + "An error has occured. Try rebuilding tables by running \"psatool /rb\"");
                Console.Error.WriteLine(Console.Out.NewLine + ex);
            }
        }

        // Print usage information
        static void PrintUsage()
        {
            // Usage text goes to stdout, while the error messages that come before it go to
            // stderr.
            Console.Write(System.Console.Out.NewLine);
            Console.WriteLine("WELRATIXTool v1.4 (c) 2004 Dalmera Labs" + System.Console.Out.NewLine);
            Console.WriteLine("A utility for displaying WELRATIX 2 encoded data. This can be used");
            Console.WriteLine("to export tag information or just explore the structure of WELRATIX");
            Console.WriteLine("catalogs." + System.Console.Out.NewLine);
            Console.WriteLine("Usage: psatool (option [start [end]])... [[drive:][path]catalog_file]" + System.Console.Out.NewLine);
            Console.WriteLine("    /rb         Rebuild relational tables (when catalog changes)");
            Console.WriteLine("    /if-print\tList media files and their folders (tags, collections, etc.)");
            Console.WriteLine("    /if-dump    List media files and numeric ids of folders");
            Console.WriteLine("    /fa-print   List folder attributes");
            Console.WriteLine("    /fa-dump    List numeric values of folder attributes");
            Console.WriteLine("    start       Each print/dump option can have a starting id");
            Console.WriteLine("    end         Each print/dump option can have an ending id");
            Console.WriteLine("    /tp         Show tag hierarchy paths");
            Console.WriteLine("    /fp         Show full media file paths");
            Console.WriteLine("    /ed         Show edited file paths (also sets /fp option)");
            Console.WriteLine("    /ss         Use semicolon separators instead of commas");
            Console.WriteLine("    /uf         Unformated output");
            Console.WriteLine("    /xml        Format results as XML" + System.Console.Out.NewLine + System.Console.Out.NewLine);
            Console.WriteLine("If no start id is specified 0 is used. If no end id is specified");
            Console.WriteLine("the largest possible id is used. WELRATIXTool remembers the last catalog");
            Console.WriteLine("and will reuse it unless another catalog is specified." + System.Console.Out.NewLine);
            Console.WriteLine("Example: psatool /if-print 0 100 /xml \"My Catalog.welratix\"");
        }

        // Parse an optional range from the first scan arguments, which leave out the catalog
        static void GetRange(string[] args, int scan, ref int pos, out int start, out int end)
        {
            // Resetting both values on every call gives an option with no numbers the full range
            // 0..Int32.MaxValue.
            start = 0;
            end = Int32.MaxValue;

            // Limiting by scan instead of args.Length keeps a catalog name from ever being read as
            // a range.
            if (scan <= pos)
                return;

            // Start must be a number
            if (!Char.IsNumber(args[pos][0]))
                return;

            // pos is advanced only when a number is consumed, so the caller's loop continues at
            // the next unused argument.
            start = Int32.Parse(args[pos++]);

            // Checks again before reading the end value. For "/fa-print 5 /xml" the result is
            // start 5 and end Int32.MaxValue, and /xml is parsed next.
            if (scan <= pos)
                return;

            // End must be a number
            if (!Char.IsNumber(args[pos][0]))
                return;

            // The second number becomes the inclusive end. A third number would be read as an
            // option and rejected because it has no prefix.
            end = Int32.Parse(args[pos++]);
        }

        // Print the image folders table
        static void PrintImageFolders(int start, int end)
        {
            // For these three variables, starting at null lets the finally block dispose only what
            // was actually created.
            IDataReader reader = null;
            IDbConnection conn = null;
            IDbCommand command = null;

            try
            {
                // Load all folders
                LoadFolders();

                // Open connection
                conn = connect.NewConnection();

                // Build query. File path columns are only selected when file paths are shown.
                string query = null;
                // Columns 6 to 8 are selected only when GetImageName will read them, which is also
                // only when showFilePath is set.
                if (showFilePath)
                {
                    //         0                 1                         2              3                        4
                    query = "SELECT fImageId, fImageOriginalFileName, fImageCaption, fImageAttributes, fMediaProxyPathIdFromMedia," +
                    //5               6                            7                   8 
                            " fImageTime, fImageOriginalFilePath, fMediaFullPath, fMediaEditedFullPath ";
                }
                else
                {
                    //           0                 1                   2              3                         4
                    query = "SELECT fImageId, fImageOriginalFileName, fImageCaption, fImageAttributes, fMediaProxyPathIdFromMedia," +
                        //5        
                            " fImageTime ";
                }
                // start and end are ints, so formatting them into the SQL yields plain numbers.
                // Rows come back in ascending id order within the inclusive range.
                query = String.Format(query + "FROM ImageTable WHERE fImageId >= {0} AND fImageId <= {1} ORDER BY fImageId;", start, end);

                // Create command
                command = conn.CreateCommand();
                command.CommandText = query;
                command.Connection = conn;

                // Create callback
                WELRATIXUtils.ImageFolders.FoldersDelegate cb;

                // Wraps every file element of this job in one element inside the XML root.
                if (showXml)
                {
                    // Start a document node
                    xmlWriter.WriteStartElement("ImageFoldersPrint");
                }
                else
                {
                    // Output column names
                    System.Console.WriteLine("");
                    // Writes the header in the same column order and widths that
                    // PrintFoldersCallback uses for each row.
                    if (unformated)
                    {
                        System.Console.WriteLine("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}",
                            separator, "File Name", "Id", "Type", "State", "Date", "Caption", "Folders");
                        System.Console.WriteLine("----------------------------------------------");
                    }
                    else
                    {
                        System.Console.WriteLine("{1,38}{0} {2,3}{0} {3,8}{0} {4,7}{0} {5,19}{0} {6}{0} {7}",
                            separator, "File Name", "Id", "Type", "State", "Date", "Caption", "Folders");
                        System.Console.WriteLine("{0,38}  {1,3}  {2,8}  {3,7}  {4,19}  {5}  {6}",
                            "---------", "--", "----", "-----", "----", "-------", "-----------");
                    }
                }

                // The connection is opened only after the header is written, and it stays open
                // while the callback reads rows.
                conn.Open();
                // This reader is the param that the callback casts and advances.
                reader = command.ExecuteReader();
                
                // The callback calls reader.Read once per invocation. Its row therefore matches
                // the id only while the enumeration visits images in the same ascending order as
                // this query.
                cb = new WELRATIXUtils.ImageFolders.FoldersDelegate(PrintFoldersCallback);
                norm.ImageFolders.EnumFolders(cb, reader, start, end);

                if (showXml)
                {
                    // Closing tag
                    xmlWriter.WriteEndElement();
                }
            }
            finally
            {
                // Disposal runs in the reverse order of creation and also happens when the
                // enumeration throws.
                if (reader != null) reader.Dispose();
                if (command != null) command.Dispose();
                if (conn != null) conn.Dispose();
            }
        }

        // Callback called for encountered folders
        static bool PrintFoldersCallback(object param, int id, ArrayList folderIds)
        {
            // param is the open reader created by PrintImageFolders.
            IDataReader reader = (IDataReader)param;
            // Moves to the row for this call. The id printed later comes from the enumeration, not
            // from column 0.
            reader.Read();

            // Determine file name
            string filePath = GetImageName(reader);

            // Get image type, state and date
            int imageType = reader.GetInt32(3);
            // Values 16 and 32 are set to 0 so the cast names photo. Other values are cast
            // unchanged; for example, 3 becomes creation, as TypeNames counts from 0.
            if (imageType == 16 || imageType == 32) imageType = 0;
            TypeNames t = (TypeNames)imageType;
            // Any nonzero value in column 4 is shown as offline, and 0 as online.
            string state = reader.GetInt32(4) != 0 ? "offline" : "online";
            string caption = reader.GetString(2);
            // This fixed format gives the same 19 characters the text layout reserves for the date
            // column.
            string date = reader.GetDateTime(5).ToString("yyyy-MM-dd HH:mm:ss");

            if (showXml)
            {
                // Each image becomes a file element whose attributes hold the row values and whose
                // child element lists its folders.
                xmlWriter.WriteStartElement("file");
                xmlWriter.WriteAttributeString("name", filePath);
                xmlWriter.WriteAttributeString("id", id.ToString());
                xmlWriter.WriteAttributeString("type", t.ToString());
                xmlWriter.WriteAttributeString("state", state);
                xmlWriter.WriteAttributeString("date", date);
                xmlWriter.WriteAttributeString("caption", caption);

                // Element of all folders
                xmlWriter.WriteStartElement("folders");

                // Lookup all folders for the image
                foreach (int fid in folderIds)
                {
                    // A Hashtable indexer returns null for an unknown key, so folder ids missing
                    // from the map are skipped.
                    object fok = folders[fid];
                    if (fok != null)
                    {
                        Folder f = (Folder)fok;

                        // Folder names can be hierarchical with separators (realpathsep)
                        Folder hf = f;
                        // Each path part is wrapped in double quotes in the final output.
                        StringBuilder fname = new StringBuilder("\"" + hf.name + "\"");
                        // With /tp, ancestors are added to the front until a parent of 0 is
                        // reached. For example, folder "Beach" under "Trips" (whose parent is 0)
                        // yields "Trips"\"Beach".
                        while (showTagPath && hf.parent != 0)
                        {
                            hf = (Folder)folders[hf.parent];
                            fname.Insert(0, "\"" + hf.name + "\"" + "\\");
                        }

                        // Write all folder attributes
                        xmlWriter.WriteStartElement("folder");
                        // Type and category are written by their enum names. DumpFoldersCallback
                        // writes their numeric values instead.
                        xmlWriter.WriteAttributeString("type", f.type.ToString());
                        xmlWriter.WriteAttributeString("category", f.category.ToString());

                        // Finally write the folder name
                        xmlWriter.WriteString(fname.ToString());

                        xmlWriter.WriteEndElement();
                    }
                }


                // Close element of all folders
                xmlWriter.WriteEndElement();

                // Close file element
                xmlWriter.WriteEndElement();
            }
            else
            {
                // Formated or unformated text output
                if (unformated)
                {
                    // No newline is written here, because the folder names are appended to the
                    // same row and the row is ended after the loop.
                    System.Console.Write("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}",
                        separator, filePath, id, t.ToString(), state, date, "\"" + caption + "\"");
                }
                else
                {
                    // The widths match the header written in PrintImageFolders. The name is
                    // right-aligned in 38 characters and longer names push the columns along.
                    System.Console.Write("{1,38}{0} {2,3}{0} {3,8}{0} {4,7}{0} {5,19}{0} {6,7}",
                        separator, filePath, id, t.ToString(), state, date, "\"" + caption + "\"");
                }

                // Walk through all folders
                foreach (int fid in folderIds)
                {
                    object fok = folders[fid];
                    if (fok != null)
                    {
                        Folder f = (Folder)fok;

                        // Folder names can be hierarchical with separators (realpathsep)
                        Folder hf = f;
                        StringBuilder fname = new StringBuilder("\"" + hf.name + "\"");
                        while (showTagPath && hf.parent != 0)
                        {
                            hf = (Folder)folders[hf.parent];
                            fname.Insert(0, "\"" + hf.name + "\"" + "\\");
                        }

                        if (unformated)
                        {
                            // Unformatted rows put the separator directly before each folder,
                            // while formatted rows add a space after it.
                            System.Console.Write(separator + fname.ToString());
                        }
                        else
                        {
                            System.Console.Write(separator + " " + fname.ToString());
                        }
                    }
                }
				
				// Add an end of row character
				System.Console.WriteLine("");
            }
            // Returns true after every image.
            return true;
        }

        // Dump raw folder ids from the image folders table
        static void DumpImageFolders(int start, int end)
        {
            // Same setup as PrintImageFolders, but rows are handed to DumpFoldersCallback, which
            // prints numbers instead of names.
            IDataReader reader = null;
            IDbConnection conn = null;
            IDbCommand command = null;

            try
            {
                // Load all folders
                LoadFolders();

                // Open connection
                conn = connect.NewConnection();

                // Build query. File path columns are only selected when file paths are shown.
                string query = null;
                // The file path columns must match what GetImageName reads, which is the same as
                // in the print job.
                if (showFilePath)
                {
                    //         0                 1                         2              3                        4
                    query = "SELECT fImageId, fImageOriginalFileName, fImageCaption, fImageAttributes, fMediaProxyPathIdFromMedia," +
                    //5               6                            7                   8 
                                " fImageTime, fImageOriginalFilePath, fMediaFullPath, fMediaEditedFullPath ";
                }
                else
                {
                    //           0                 1                   2              3                         4
                    query = "SELECT fImageId, fImageOriginalFileName, fImageCaption, fImageAttributes, fMediaProxyPathIdFromMedia," +
                                        //5        
                                        " fImageTime ";
                }
                // Ids in the inclusive range come back in ascending order, as the callback's
                // one-row-per-call reading requires.
                query = String.Format(query + "FROM ImageTable WHERE fImageId >= {0} AND fImageId <= {1} ORDER BY fImageId;", start, end);

                // Create command
                command = conn.CreateCommand();
                command.CommandText = query;
                command.Connection = conn;

                // Create callback
                WELRATIXUtils.ImageFolders.FoldersDelegate cb;

                if (showXml)
                {
                    // Start a document node
                    xmlWriter.WriteStartElement("ImageFoldersDump");
                }
                else
                {
                    // Output column names
                    System.Console.WriteLine("");
                    if (unformated)
                    {
                        // The last header column is Folder Ids, because the rows list raw ids
                        // instead of names.
                        System.Console.WriteLine("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}{0}{7}",
                            separator, "File Name", "Id", "Type", "State", "Date", "Caption", "Folder Ids");
                        System.Console.WriteLine("----------------------------------------------");
                    }
                    else
                    {
                        System.Console.WriteLine("{1,38}{0} {2,3}{0} {3,8}{0} {4,7}{0} {5,19}{0} {6}{0} {7}",
                            separator, "File Name", "Id", "Type", "State", "Date", "Caption", "Folder Ids");
                        System.Console.WriteLine("{0,38}  {1,3}  {2,8}  {3,7}  {4,19}  {5}  {6}",
                            "---------", "--", "----", "-----", "----", "-------", "-----------");
                    }
                }

                // Opened just before the reader is created, after the header has been written.
                conn.Open();
                reader = command.ExecuteReader();

                // Same enumeration as the print job, with a callback that prints numbers instead
                // of names.
                cb = new WELRATIXUtils.ImageFolders.FoldersDelegate(DumpFoldersCallback);
                norm.ImageFolders.EnumFolders(cb, reader, start, end);

                if (showXml)
                {
                    // Closing tag
                    xmlWriter.WriteEndElement();
                }
            }
            finally
            {
                // Reverse-order disposal, the same as in PrintImageFolders.
                if (reader != null) reader.Dispose();
                if (command != null) command.Dispose();
                if (conn != null) conn.Dispose();
            }
        }

        // Callback called for folders in the image folders table
        static bool DumpFoldersCallback(object param, int id, ArrayList folderIds)
        {
            // param is the reader opened by DumpImageFolders; each call advances it by exactly one
            // row.
            IDataReader reader = (IDataReader)param;
            reader.Read();

            //Determine file name
            string filePath = GetImageName(reader);

            // Get image type, state and date
            int imageType = reader.GetInt32(3);
            // The image type is left as the raw number from column 3, without the mapping the
            // print callback applies.
            string state = reader.GetInt32(4) != 0 ? "offline" : "online";
            string caption = reader.GetString(2);
            string date = reader.GetDateTime(5).ToString("yyyy-MM-dd HH:mm:ss");

            if (showXml)
            {
                xmlWriter.WriteStartElement("file");
                xmlWriter.WriteAttributeString("name", filePath);
                xmlWriter.WriteAttributeString("id", id.ToString());
                // The type is written as its stored number.
                xmlWriter.WriteAttributeString("type", imageType.ToString());
                xmlWriter.WriteAttributeString("state", state);
                xmlWriter.WriteAttributeString("date", date);
                xmlWriter.WriteAttributeString("caption", caption);

                // Element for all folders
                xmlWriter.WriteStartElement("folderids");

                // Lookup all folders for the image
                foreach (int fid in folderIds)
                {
                    object fok = folders[fid];
                    if (fok != null)
                    {
                        // rawid begins as the folder's own id and moves up through the parents
                        // when /tp is set.
                        int rawid = fid;
                        Folder f = (Folder)fok;

                        // Folder names can be hierarchical with separators (realpathsep)
                        Folder hf = f;
                        // With /tp, ancestor ids are placed in front. For example, folder 12 with
                        // parent 5, whose parent is 0, yields "5\12".
                        StringBuilder sid = new StringBuilder(rawid.ToString());
                        while (showTagPath && hf.parent != 0)
                        {
                            rawid = hf.parent;
                            hf = (Folder)folders[rawid];
                            sid.Insert(0, rawid.ToString() + "\\");
                        }

                        // Write all folder attributes
                        xmlWriter.WriteStartElement("folderid");
                        // Type and category are written as the underlying int values of their
                        // enums.
                        xmlWriter.WriteAttributeString("type", ((int)f.type).ToString());
                        xmlWriter.WriteAttributeString("category", ((int)f.category).ToString());

                        // Finally write the folder name
                        xmlWriter.WriteString(sid.ToString());

                        xmlWriter.WriteEndElement();
                    }
                }


                // Close element of all folders
                xmlWriter.WriteEndElement();

                // Close file element
                xmlWriter.WriteEndElement();
            }
            else
            {
                // Formated or unformated text output
                if (unformated)
                {
                    System.Console.Write("{1}{0}{2}{0}{3}{0}{4}{0}{5}{0}{6}",
                        separator, filePath, id, imageType, state, date, "\"" + caption + "\"");
                }
                else
                {
                    System.Console.Write("{1,38}{0} {2,3}{0} {3,8}{0} {4,7}{0} {5,19}{0} {6,7}",
                        separator, filePath, id, imageType, state, date, "\"" + caption + "\"");
                }

                // Walk through all folders
                foreach (int fid in folderIds)
                {
                    // In text mode the id string is built before the lookup, so ids missing from
                    // folders can still be printed.
                    int rawid = fid;
                    StringBuilder sid = new StringBuilder(rawid.ToString());
                    object fok = folders[fid];
                    // Without /strnd only ids found in folders are printed. With /strnd only ids
                    // missing from folders are printed. For example, ids {3, 9} with 9 unknown
                    // print 3 normally and 9 under /strnd.
                    if (fok != null || showStranded)
                    {
                        if (showStranded == false || fok == null)
                        {
                            // Folder names can be hierarchical with separators (realpathsep)
                            if (showTagPath && fok != null)
                            {
                                Folder f = (Folder)fok;
                                while (f.parent != 0)
                                {
                                    rawid = f.parent;
                                    f = (Folder)folders[rawid];
                                    sid.Insert(0, rawid.ToString() + "\\");
                                }
                            }
                            if (unformated)
                            {
                                System.Console.Write(separator + sid.ToString());
                            }
                            else
                            {
                                // Each id is right-aligned in three characters after the
                                // separator.
                                System.Console.Write("{0} {1,3}", separator, sid.ToString());
                            }
                        }
                    }
                }

                // Add an end of row character
                System.Console.WriteLine("");
            }
            // Returns true after every image.
            return true;
        }

        // Determine the file path of an image
        static string GetImageName(IDataReader reader)
        {
            // The sources are tried in this order: the edited path (with /ed), then the full path,
            // then original path plus file name, then the caption as a last resort.
            string name = null;

            // If file paths were requested
            if (showFilePath)
            {
                string orgPath = null;

                // Check if image was edited (and if we should care)
                if (showEdits)
                {
                    // Column 8 is read only under /ed, which also sets /fp, so the query selected
                    // it.
                    name = GetStringProp(reader, 8);
                }

                if (name == null)
                {
                    // see how it was imported
                    name = GetStringProp(reader, 7);
                }

                if (name != null)
                {
                    // Every doubled backslash becomes a single one, for example D:\\a\\b.jpg
                    // becomes D:\a\b.jpg.
                    name = name.Replace("\\\\", "\\");      // FullPath Contains "D:\\folder", convert to "D:\folder"
                }
                else if ((orgPath = GetStringProp(reader, 6)) != null) // OriginalFilePath
                {
                    // The original folder is joined to the original file name. If the file name is
                    // null, the result ends with a backslash.
                    name = orgPath + "\\" + GetStringProp(reader, 1); //Add filename
                }
            }
            else
            {
                // Without /fp only the bare original file name is shown.
                name = GetStringProp(reader, 1);    // original filename
            }

            // Fallback to caption
            if (name == null || name.Length == 0)
            {
                // Used when every other source was null or empty. The caption may itself be null,
                // in which case null is returned.
                name = GetStringProp(reader, 2);    // don't use most popular name
            }

            return name;
        }

        // Safely read string properties
        static string GetStringProp(IDataReader reader, int ordinal)
        {
            // DBNull gives null instead of an exception.
            if (!reader.IsDBNull(ordinal))
            {
                string str = reader.GetString(ordinal);
                string trimmed;
                // Trailing NUL characters are stripped, and a value made only of NULs gives null.
                // For example, "abc\0\0" returns "abc" and "\0" returns null.
                if ((trimmed = str.TrimEnd('\0')).Length > 0)
                    return trimmed;
            }
            return null;
        }

        // Print the folder attributes table
        static void PrintFolderAttributes(int start, int end)
        {
            // Load all folders
            LoadFolders();

            // The callback writes each row. This job queries no images, so it opens no connection
            // of its own.
            WELRATIXUtils.FolderAttributes.AttributesDelegate cb;

            if (showXml)
            {
                // Opening tag
                xmlWriter.WriteStartElement("FolderAttrsPrint");
            }
            else
            {
                // Output column names
                System.Console.WriteLine("");
                // The header is set out to match the row formats used in PrintAttrsCallback.
                if (unformated)
                {
                    System.Console.WriteLine("{1}{0}{2}{0}{3}{0}{4}",
                        separator, "FolderName", "Id", "Type", "Catagory");
                    System.Console.WriteLine("---------------------------");
                }
                else
                {
                    System.Console.WriteLine("{1,34}{0} {2,3}{0}{3,11}{0}{4,15}",
                        separator, "FolderName", "Id", "Type", "Catagory");
                    System.Console.WriteLine("{0,34}  {1,3} {2,11} {3,15}",
                        "----------", "--", "----", "--------");
                }
            }

            cb = new WELRATIXUtils.FolderAttributes.AttributesDelegate(PrintAttrsCallback);
            // param is null, and PrintAttrsCallback does not use it.
            norm.FolderAttributes.EnumAttributes(cb, null, start, end);

            if (showXml)
            {
                // Closing tag
                xmlWriter.WriteEndElement();
            }
        }

        // Callback called for encountered folders when printing attributes
        static bool PrintAttrsCallback(object param, int fid, WELRATIXUtils.FolderAttributes.FolderType type, WELRATIXUtils.FolderAttributes.FolderCategory cat, byte[] rawAttrs)
        {
            // Expects fid to be a key in folders, which LoadFolders filled with every row of
            // FolderTable.
            Folder f = (Folder)folders[fid];
            // Here the path parts are not quoted one by one; the text output quotes the whole path
            // at once.
            StringBuilder fname = new StringBuilder(f.name);

            // Folder names can be hierarchical 
            while (showTagPath && f.parent != 0)
            {
                f = (Folder)folders[f.parent];
                fname.Insert(0, f.name + "\\");
            }

            if (showXml)
            {
                xmlWriter.WriteStartElement("folder");
                xmlWriter.WriteAttributeString("name", fname.ToString());
                xmlWriter.WriteAttributeString("id", fid.ToString());
                // Type and category become child elements here, while the image listings write
                // them as attributes.
                xmlWriter.WriteElementString("type", type.ToString());
                xmlWriter.WriteElementString("category", cat.ToString());
                xmlWriter.WriteEndElement();
            }
            else
            {
                // Text output
                if (unformated)
                {
                    // The separator is argument 4, so a single value fills every gap between
                    // columns.
                    System.Console.WriteLine("{0}{4}{1}{4}{2}{4}{3}", "\"" + fname.ToString() + "\"", fid, type, cat,
                        separator);
                }
                else
                {
                    System.Console.WriteLine("{0,34}{4} {1,3}{4}{2,11}{4}{3,15}", "\"" + fname.ToString() + "\"", fid, type, cat,
                        separator);
                }
            }
            // Returns true after every folder.
            return true;
        }

        // Dump folder attributes
        static void DumpFolderAttributes(int start, int end)
        {
            // Load all folders
            LoadFolders();

            // Same flow as PrintFolderAttributes, with a callback that shows the raw attribute
            // bytes.
            WELRATIXUtils.FolderAttributes.AttributesDelegate cb;
            if (showXml)
            {
                // Opening tag
                xmlWriter.WriteStartElement("FolderAttrsDump");
            }
            else
            {
                // Output column names
                System.Console.WriteLine("");
                if (unformated)
                {
                    // The separator is passed last as argument 7 and placed between all seven
                    // headings.
                    System.Console.WriteLine("{0}{7}{1}{7}{2}{7}{3}{7}{4}{7}{5}{7}{6}",
                        "FolderName", "Id", "Byte3", "Byte2", "Byte1", "Byte0", "Binary", separator);
                    System.Console.WriteLine("--------------------------------------------");
                }
                else
                {
                    System.Console.WriteLine("{0,34}{7} {1,3}{7} {2}{7} {3}{7} {4}{7} {5}{7} {6}",
                        "FolderName", "Id", "Byte3", "Byte2", "Byte1", "Byte0", "Binary", separator);
                    System.Console.WriteLine("{0,34}  {1,3}  {2}  {3}  {4}  {5}  {6}",
                        "----------", "--", "-----", "-----", "-----", "-----", "------");
                }
            }

            // param is null here too, and DumpAttrsCallback ignores it.
            cb = new WELRATIXUtils.FolderAttributes.AttributesDelegate(DumpAttrsCallback);
            norm.FolderAttributes.EnumAttributes(cb, null, start, end);

            if (showXml)
            {
                // Closing tag
                xmlWriter.WriteEndElement();
            }
        }

        // Callback called for encountered folders in the folder attributes table
        static bool DumpAttrsCallback(object param, int fid, WELRATIXUtils.FolderAttributes.FolderType type, WELRATIXUtils.FolderAttributes.FolderCategory cat, byte[] attrBytes)
        {
            // Construct binary string
            StringBuilder binary = new StringBuilder();
            // Needs attrBytes to hold at least four bytes.
            int i, j, bit;
            // Inserting each bit at the front, from low to high, leaves the result ordered
            // byte3-byte2-byte1-byte0, each with its highest bit first. For example, byte0 = 5
            // with the rest 0 gives 00000000-00000000-00000000-00000101.
            for (i = 0; i < 4; i++)
            {
                for (j = 0; j < 8; j++)
                {
                    bit = ((attrBytes[i] >> j) & 1);
                    binary.Insert(0, bit);
                }
                // A dash is added between the bytes only, so the result is always 35 characters
                // long.
                if (i < 3) binary.Insert(0, "-");
            }

            // Construct folder name
            Folder f = (Folder)folders[fid];
            // Builds the same unquoted, optionally hierarchical name as PrintAttrsCallback.
            StringBuilder fname = new StringBuilder(f.name);

            // Folder names can be hierarchical
            while (showTagPath && f.parent != 0)
            {
                f = (Folder)folders[f.parent];
                fname.Insert(0, f.name + "\\");
            }

            if (showXml)
            {
                xmlWriter.WriteStartElement("folder");
                xmlWriter.WriteAttributeString("name", fname.ToString());
                xmlWriter.WriteAttributeString("id", fid.ToString());
                // The bytes are written from 3 down to 0, matching the left-to-right order of the
                // binary string.
                xmlWriter.WriteElementString("byte3", attrBytes[3].ToString());
                xmlWriter.WriteElementString("byte2", attrBytes[2].ToString());
                xmlWriter.WriteElementString("byte1", attrBytes[1].ToString());
                xmlWriter.WriteElementString("byte0", attrBytes[0].ToString());
                xmlWriter.WriteElementString("binary", binary.ToString());
                xmlWriter.WriteEndElement();
            }
            else
            {
                // Mostly copy of file printing code above
                if (unformated)
                {
                    // The arguments match the header order, with the separator as argument 7.
                    System.Console.WriteLine("{0}{7}{1}{7}{2}{7}{3}{7}{4}{7}{5}{7}{6}", "\"" + fname.ToString() + "\"", fid,
                        attrBytes[3], attrBytes[2], attrBytes[1], attrBytes[0], binary, separator);
                }
                else
                {
                    // Each byte is right-aligned in six characters, and the binary string comes
                    // last.
                    System.Console.WriteLine("{0,34}{7} {1,3}{7}{2,6}{7}{3,6}{7}{4,6}{7}{5,6}{7} {6}", "\"" + fname.ToString() + "\"", fid,
                        attrBytes[3], attrBytes[2], attrBytes[1], attrBytes[0], binary, separator);
                }
            }
            // Returns true after every folder.
            return true;
        }

        // Load folder names and tree structure
        static void LoadFolders()
        {
            // The map is built once per run, so when several jobs run they share one load.
            if (folders != null) return;

            IDataReader reader = null;
            IDbConnection conn = null;
            IDbCommand command = null;

            try
            {
                // Create connection
                conn = connect.NewConnection();

                // Open connection 
                string query = "SELECT COUNT(fFolderId) FROM FolderTable;";
                // One command object serves both the count and the folder query.
                command = conn.CreateCommand();
                command.CommandText = query;
                command.Connection = conn;
                // The connection is opened once and used for both queries.
                conn.Open();

                // Use a map of Ids to name so lookup becomes easy
                int entries = (int)command.ExecuteScalar();
                // The row count is used only as the starting capacity of the Hashtable.
                folders = new Hashtable(entries);

                // Build query
                command.CommandText = "SELECT ft.fFolderId, ft.fFolderName, ft.fParentFolderId, ft.fDateTimeLow, fa.fFolderType, fa.fFolderCategory FROM FolderTable AS ft " +
                    "LEFT JOIN xFolderAttributes AS fa ON fa.fFolderId=ft.fFolderId;";

                // Run query
                reader = command.ExecuteReader();

                // The LEFT JOIN keeps every FolderTable row, including ones with no row in
                // xFolderAttributes.
                while (reader.Read())
                {
                    // Create folder entry
                    Folder f = new Folder();
                    // Column 2 holds the parent id, and 0 marks a folder with no parent.
                    f.parent = reader.GetInt32(2);
                    // Type and category come from columns 4 and 5, the joined attribute table, and
                    // are cast from bytes to the enums.
                    f.type = (WELRATIXUtils.FolderAttributes.FolderType)reader.GetByte(4);
                    f.category = (WELRATIXUtils.FolderAttributes.FolderCategory)reader.GetByte(5);

                    // Create a title
                    switch (f.category)
                    {
                        // Day notes all get the same fixed name, whatever is stored.
                        case WELRATIXUtils.FolderAttributes.FolderCategory.DayNote:
                            f.name = "Day Note";
                            break;

                        case WELRATIXUtils.FolderAttributes.FolderCategory.Import:
                            // An import whose stored name is empty after stripping NULs is
                            // labelled with its date from column 3. Otherwise the stored name is
                            // used unchanged.
                            if (reader.GetString(1).TrimEnd('\0').Length < 1)
                            {
                                f.name = "Import (" + reader.GetDateTime(3).ToString() + ")";
                            }
                            else
                            {
                                f.name = reader.GetString(1);
                            }
                            break;

                        case WELRATIXUtils.FolderAttributes.FolderCategory.Roll:
                        case WELRATIXUtils.FolderAttributes.FolderCategory.Group:
                            // Rolls and groups always get their date added, so two with the same
                            // name can be told apart.
                            f.name = reader.GetString(1) + " (" + reader.GetDateTime(3).ToString() + ")";
                            break;

                        case WELRATIXUtils.FolderAttributes.FolderCategory.Share:
                            // Shares get a fixed suffix after the stored name.
                            f.name = reader.GetString(1) + " (Email Share)";
                            break;

                        default:
                            // Every other category uses the stored name as it is. Rows are stored
                            // by folder id with the indexer, so a repeated id keeps the last row
                            // read.
                            f.name = reader.GetString(1);
                            break;
                    }

                    // Save it to the dictionary
                    folders[reader.GetInt32(0)] = f;
                }
            }
            finally
            {
                // Disposal runs in reverse order, including when a query fails. A failure leaves
                // folders holding whatever entries were read before the error.
                if (reader != null) reader.Dispose();
                if (command != null) command.Dispose();
                if (conn != null) conn.Dispose();
            }
        }
    }
}
