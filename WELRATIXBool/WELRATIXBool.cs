/*
 * Runs an interactive console tool that answers boolean tag queries against a catalog file. Main
 * takes the catalog path from the last argument or from a remembered-catalog file, then reads the
 * option flags into static fields. It then opens an ODBC or OLE DB connector, rebuilds the derived
 * relational tables when asked or when they are missing, and copies the flags onto a BoolQuery.
 * Each parsed query is executed with ResultsCallback as the per-row sink. The callback writes a
 * CSV header or an XML root before the first row and counts rows in the shared count field, which
 * Main resets before every query.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

using WELRATIXUtils;

namespace WELRATIXBool
{
	class WELRATIXBool
	{
#region Member Variables

		private static bool showTree=false;
		private static bool showSql=false;
		private static bool showCount=false;
		private static bool rebuild=false;
		private static bool stills=false;
		private static bool videos=false;
		private static bool creations=false;
		private static bool audio=false;
		/// <summary>
		/// Stays true only until a media flag (/im, /vi, /au, /cr) clears it; those flags add up,
		/// so "/im /vi" selects stills and videos.
		/// </summary>
		private static bool allMedia=true;
		/// <summary>
		/// Both online and offline start true; /off clears online and /on clears offline, so the
		/// default covers both.
		/// </summary>
		private static bool offline=true;
		private static bool online=true;
		private static bool showEdits=false;
		private static bool showXml=false;
		private static bool useOledb=false;
		private static string separator=",";
		/// <summary>
		/// Created in ResultsCallback on the first row of a query and closed by Main after the
		/// query; it stays null when no row arrives.
		/// </summary>
		private static XmlTextWriter xmlWriter=null;
		
		private static IConnector connect=null;
		private static Normalizer norm=null;
		private static BoolQuery boolQuery=null;
		/// <summary>
		/// Reset to zero before each query; ResultsCallback treats zero as "first row" and
		/// increments it per row.
		/// </summary>
		private static int count=0;
		private static string lastCatFile =
							System.Windows.Forms.Application.StartupPath
							+ @"\LastCat.txt";	//filename to remember the
													//last catalog we worked with

		private static uint STD_INPUT_HANDLE = unchecked((uint)-10); 

#region external declarations

		[DllImport("Kernel32",SetLastError=true)]
		static extern System.IntPtr GetStdHandle
				 (uint nStdHandle);
		
		/// <summary>
		/// Called with a zero-length buffer only to probe the handle: it fails when standard input
		/// is not a console, which Main reads as redirected input.
		/// </summary>
		[DllImport("Kernel32",SetLastError=true)]
		static extern bool PeekConsoleInput
				 (System.IntPtr hConsoleInput,
				 System.IntPtr lpBuffer,
				 uint nLength,
				 out uint lpNumberOfEventsRead);
		
#endregion /*external declarations*/
#endregion /*member variables*/

		[STAThread]
		public static void Main(string[] args)
		{
			//as you can see here... the syntax is not case sensitive
			//(the tags in WELRATIX are tho)
			bool parsed=false;
			string cmd;
			TimeSpan queryTime=TimeSpan.Zero;
			//parse the command line first
			string inputCatFile=null;
			int argsLen=args.Length;
			// The last argument counts as the catalog when it has no option prefix and a dot after
			// its first character: "My Catalog.welratix" has its last dot at index 10 and is
			// taken, while ".cat" (dot at 0) is not. argsLen is decremented so the option loop
			// skips it.
			if(args.Length>0 &&
				!args[args.Length-1].StartsWith("/") &&
				!args[args.Length-1].StartsWith("-") &&
				args[args.Length-1].LastIndexOf('.')>0 ) {
				inputCatFile=Path.GetFullPath(args[args.Length-1]);
				argsLen--;
			}



			//test the input file name first
			if(File.Exists(inputCatFile)){
				// A catalog that exists is remembered for later runs by overwriting the one-line
				// remember file.
				StreamWriter file=File.CreateText(lastCatFile);
				file.WriteLine(inputCatFile);
				file.Close();
			}
			else {
				try{
					// With no catalog argument, the first line of the remember file is used; a
					// missing remember file or a missing catalog both land in the catch.
					if(inputCatFile==null || inputCatFile.Length==0) {
						StreamReader file=File.OpenText(lastCatFile);
						inputCatFile=file.ReadLine();
						file.Close();
					}
					if(!File.Exists(inputCatFile))
						throw new ApplicationException();
				}
				catch {
					// The message depends on whether any name was found at all; either way the
					// program ends before touching the database.
					if(inputCatFile==null|| inputCatFile.Length==0)
					{
						Console.Error.WriteLine("**Catalog not specified");
						PrintUsage();	
					}
					else
						Console.Error.WriteLine(
							"**Catalog \"{0}\" not found or unreadable",
							inputCatFile);
					return;
				}
			}

			//now parse the options
			for(int x=0;x<argsLen;x++) {
				//? is always a flag
				//options may be preceeded by / or - (or both)
				if(!args[x].StartsWith("/") && !args[x].StartsWith("-") ) {
					Console.Error.WriteLine("**Unrecognized option \"{0}\"",
						args[x]);
					PrintUsage();
					return;
				} 
				
				// All leading / and - characters are stripped, so "-/t" is read as "t".
				cmd=args[x].TrimStart('/','-').ToLower();
				switch (cmd)
				{
					case "rb":
						rebuild=true;
						break;
					case "t":
						showTree=true;
						break;
					case "sql":
						showSql=true;
						break;
					case "ss":
						separator=";";
						break;
					case "c":
						showCount=true;
						break;
					case "im":
						stills=true;
						allMedia=false;
						break;
					case "vi":
						videos=true;
						allMedia=false;
						break;
					case "au":
						audio=true;
						allMedia=false;
						break;
					case "cr":
						creations=true;
						allMedia=false;
						break;
					case "xml":
						showXml=true;
						break;
					case "ed":
						showEdits=true;
						break;
					case "oledb":
						useOledb=true;
						break;
					case "off":
						// Rejects the pair in either order: after "/on" offline is false, so a
						// later "/off" fails here; a repeated "/off" is accepted because offline
						// is still true.
						if(!offline) {
							Console.Error.WriteLine("**Can not use /off and /on options together");
							PrintUsage();
							return;
						}
						online=false;
						break;
					case "on":
						if(!online) {
							Console.Error.WriteLine("**Can not use /off and /on options together");
							PrintUsage();
							return;
						}
						offline=false;
						break;
					case "help":
					case "?":
						PrintUsage();
						return;
					default:
						Console.Error.WriteLine("**Unrecognized option \"{0}\"",
							args[x]);
						PrintUsage();
						return;
				}

			}


			try {
				//see if STDIN is being redirected
				IntPtr input = GetStdHandle(STD_INPUT_HANDLE);
				// Redirected input changes the loop: no prompt is printed and the program stops
				// after one query or one parse error.
				bool redirected= !PeekConsoleInput(input,
								IntPtr.Zero,0,out uint nrEvents);

				//first we need to setup the connection based on the
				//connection string.
				if(useOledb)
					connect=new OleDbConnector(inputCatFile);
				else
					connect=new OdbcConnector(inputCatFile);
	
				//now the normalizer, to insure that all the derived
				//tables have been created
				norm=new Normalizer(connect);
				norm.UseConsole=true;

				//now the catalog version check.
				if(!General.CheckCatalogVersion(connect)) {
					// Runs before the table check, so an unsupported catalog never triggers a
					// rebuild.
					Console.Error.WriteLine("**Only WELRATIX version 2 is supported");
					return;
				}

				// /rb or missing tables rebuilds both derived sets over the full range 0 to
				// int.MaxValue.
				if(rebuild || !norm.CheckTables()) {
					Console.WriteLine("Building relational tables for WELRATIX encoded data");
					norm.RebuildFolderAttributes(0,int.MaxValue);
					norm.RebuildImageFolders(0,int.MaxValue);
					Console.Write(Console.Out.NewLine);
				}

				boolQuery=new BoolQuery(connect);

				//set the options
				boolQuery.All=allMedia;
				boolQuery.Stills=stills;
				boolQuery.Videos=videos;
				boolQuery.Creations=creations;
				boolQuery.Audio=audio;
				boolQuery.Offline=offline;
				boolQuery.Online=online;
				boolQuery.Edits=showEdits;
				
				//loop until ctrl-c is blasted
				while(true) {
					if(!redirected)
						Console.Write(Console.Out.NewLine + "query> ");
					// Parse reads from Console.In until a whole query is read; Exit is set when
					// the input was an exit request rather than a query.
					parsed=boolQuery.Parse(Console.In);

					//exit instead of parse and run query
					if(boolQuery.Exit)
						break;
					
					//error parsing query
					if(!parsed) {
						// Pending input is drained so the next prompt starts clean; Peek returns
						// -1 once nothing is buffered.
						Console.Error.WriteLine(boolQuery.ErrorMsg);
						//clear input buffer
						while(Console.In.Peek()!=-1)
							Console.In.Read();
						if( redirected)
							break;
						continue;
					}

					if(showTree) {
						Console.WriteLine("");
						Console.WriteLine(boolQuery.ParseTree);
					}
					if(showSql) {
						Console.WriteLine("");
						Console.WriteLine(boolQuery.SQL);
					}

					//execute query
					count=0;
					// Rows arrive through ResultsCallback; queryTime is passed by reference and is
					// not printed here.
					boolQuery.ExecuteQry(new BoolQuery.ResultsDelegate(
										ResultsCallback), ref queryTime );

					//close the xml record
					if(showXml && count>0) {
						xmlWriter.WriteEndElement();
						Console.Write(Console.Out.NewLine);
					}

					// A count of 1 prints "1 matching file", while 0 or 2 get the plural "s".
					if(showCount)
						Console.WriteLine(Console.Out.NewLine	+
											"{0} matching file{1}",
											count, count!=1 ? "s" : "");
					if( redirected )
						break;
				}						
			}
			catch( ApplicationException appx ) {
				// ApplicationException gets its message plus full details; any other exception
				// also advises running with /rb, since stale derived tables are a likely cause.
				Console.Error.WriteLine(Console.Out.NewLine + appx.Message);
				Console.Error.WriteLine(Console.Out.NewLine + appx);
			}
			catch( Exception ex ) {
				Console.Error.WriteLine(Console.Out.NewLine +
						"An error has occured. Try rebuilding tables by " +
						"running \"psabool /rb\"");
				Console.Error.WriteLine(Console.Out.NewLine + ex);
			}
		}

		/// <summary>
		/// Runs once per result row; id, size and folders are accepted but not written. Always
		/// returns true.
		/// </summary>
		public static bool ResultsCallback(int id,
											int size,
											string origName,
											string fullMedia,
											string caption,
											string state,
											ArrayList folders) {

			// The first row of each query prints a blank line, then either creates an indented XML
			// writer on standard output with a root element or prints the CSV header using the
			// chosen separator.
			if(count==0) {
				Console.Write(Console.Out.NewLine);
				if(showXml) { 
					xmlWriter=new XmlTextWriter(Console.Out);
					xmlWriter.Formatting=Formatting.Indented;
					xmlWriter.Indentation=4;
					//turn off all namespaces
					xmlWriter.Namespaces=false;
					//open the file element
					xmlWriter.WriteStartElement("psabool");
				}
				else {
					//print out the pretty CSV header
					Console.Write("Name{0}File{0}Caption{0}State",
								separator);
					Console.Write(Console.Out.NewLine);
					Console.Write("-----------------------");
					Console.Write(Console.Out.NewLine);
				}
			}
			count++;

			if(showXml)
				PrintXMLRecord(origName,fullMedia,caption,state);
			else 
				PrintCSVRecord(origName,fullMedia,caption,state);
			return true;
		}
		private static void PrintXMLRecord(string origName,
											string fullMedia,
											string caption,
											string state) {	

			// Each row becomes a file element with name and state attributes and path and caption
			// child elements; the writer escapes the values.
			xmlWriter.WriteStartElement("file");
			xmlWriter.WriteAttributeString("name",origName);
			xmlWriter.WriteAttributeString("state",state);
			xmlWriter.WriteElementString("path",fullMedia);
			xmlWriter.WriteElementString("caption",caption);
			xmlWriter.WriteEndElement();
		}
		private static void PrintCSVRecord(string origName,
											string fullMedia,
											string caption,
											string state) {	
			// Only the caption is quoted, and quotes inside it are not escaped. For name a.jpg,
			// path C:\p\a.jpg, caption sun and state x with /ss, the line is
			// a.jpg;C:\p\a.jpg;"sun";x.
			Console.WriteLine("{0}{4}{1}{4}\"{2}\"{4}{3}",origName,
				fullMedia,caption,state,separator);
		}
		
		//Command line parser for boolean query
		public static void PrintUsage() {
			// Writes the help text to standard output; Main calls it for /? and /help and after
			// option or catalog errors, then returns.
			Console.Write(Console.Out.NewLine);
			Console.WriteLine("WELRATIXBool v1.4 (c) 2004 Dalmera Labs" +
								Console.Out.NewLine);
			Console.WriteLine("A utility for finding WELRATIX 2 media files using full boolean queries.");
			Console.WriteLine("WELRATIXBool also creates standard relational tables from WELRATIX encoded");
			Console.WriteLine("data." + Console.Out.NewLine);
			Console.WriteLine("Usage: psabool [option]... [[drive:][path]catalog_file]" +
								Console.Out.NewLine);
			Console.WriteLine("    /rb\t\tRebuild relational tables (when catalog changes)");
			Console.WriteLine("    /t\t\tShow expression tree");
			Console.WriteLine("    /sql\tShow full sql statement");
			Console.WriteLine("    /c\t\tShow count of matching files");
			Console.WriteLine("    /im\t\tInclude still images");
			Console.WriteLine("    /vi\t\tInclude videos");
			Console.WriteLine("    /au\t\tInclude audio files");
			Console.WriteLine("    /cr\t\tInclude creations");
			Console.WriteLine("    /off\tOffline files only");
			Console.WriteLine("    /on\t\tOnline files only");
			Console.WriteLine("    /ed\t\tShow edited file paths");
			Console.WriteLine("    /ss\t\tUse semicolon separators instead of commas");
			Console.WriteLine("    /xml\tFormat results as XML" +
						Console.Out.NewLine + Console.Out.NewLine);
			Console.WriteLine("If no options are specified, WELRATIXBool includes both online and offline files");
			Console.WriteLine("of all media types in the results. WELRATIXBool remembers the last catalog and");
			Console.WriteLine("will reuse it unless another catalog is specified. After using WELRATIX to");
			Console.WriteLine("modify a catalog, use the /rb option to rebuild the relational tables");
			Console.WriteLine("used by WELRATIXBool."+ Console.Out.NewLine);
			Console.WriteLine("Once WELRATIXBool starts, type a boolean query using quoted Tag names,");
			Console.WriteLine("AND, OR, NOT, and parens for grouping. Everything is case");
			Console.WriteLine("insensitive. Your query may span multiple lines and must end with");
			Console.WriteLine("a semi-colon. Hit ctrl-c or type \"exit;\" to quit."+Console.Out.NewLine);
			Console.WriteLine("Example: psabool /c \"My Catalog.welratix\"");
			Console.WriteLine("query> \"this tag\" AND NOT \"that tag\";");
		}
	}
}
