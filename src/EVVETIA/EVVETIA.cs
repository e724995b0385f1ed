/*
 * Entry point of a command-line tool set. Main switches the thread to the invariant culture, reads
 * the debug switch, asks the system not to sleep and reads the first argument. It then either runs
 * the named command or prints help. When more arguments follow the name, CommandExec maps the
 * lowercased name to an ICommand and returns its CmdExe result as the exit code. Otherwise
 * CommandHelp prints general help, the full manual, or one command's text taken from DeflateHelp.
 * The static fields set by Initialize and Main are shared by both paths, and any caught exception
 * ends in a printed message and exit code 255.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Teltavan;
using Teltavan.File;
namespace EVVETIA
{
	internal static class EVVETIA
	{
		// ------- Command Line Arguments -------
		public static CultureInfo DefaultCulture;
		/// <summary>
		/// Used for the attribute lookups in CommandHelp and for reading the help resource in
		/// DeflateHelp; Main assigns it before either of those runs, and that order must be kept.
		/// </summary>
		public static Assembly ExeAsm;
		/// <summary>
		/// Argument reader; after Main's two GetNext calls, the items still pending are those that
		/// follow ArgFirst, and IsMore reports whether any remain.
		/// </summary>
		public static CmdLineArgs Args;
		/// <summary>
		/// Second item read from Args: a command name or a help switch such as /?, /h or /m; when
		/// it is null, CommandHelp treats it as a general help request.
		/// </summary>
		public static string ArgFirst;
		/// <summary>
		/// True only when the EVVETIA_DEBUG environment variable is exactly "1"; it makes
		/// ExceptionMessage return the full exception text.
		/// </summary>
		public static bool DebugMode;

		/// <summary>
		/// One string field per command plus the general text and two separators, named exactly
		/// like the commands. Adding a command therefore needs a field here, a Write in the manual
		/// list, a help case and an exec case. The fields start null; the constructor hands this
		/// instance to DeflateResource together with the data read from the resource named below.
		/// </summary>
		[Serializable]
		private class DeflateHelp {
			public string HelpEVVETIA = null;
			public string HelpLastSep = null;
			public string HelpSep = null;
			public string asmdata = null;
			public string bom = null;
			public string bytepatch = null;
			public string chartab = null;
			public string cmake = null;
			public string cmdqueue = null;
			public string cmdverify = null;
			public string compare = null;
			public string compdir = null;
			public string cond = null;
			public string crc = null;
			public string culture = null;
			public string datetime = null;
			public string daynumber = null;
			public string delall = null;
			public string delexcess = null;
			public string dosftime = null;
			public string dr = null;
			public string errexist = null;
			public string fileopen = null;
			public string files = null;
			public string filetest = null;
			public string frm = null;
			public string ftpsend = null;
			public string get = null;
			public string hex = null;
			public string hexview = null;
			public string hmake = null;
			public string imgconv = null;
			public string info = null;
			public string log = null;
			public string makelist = null;
			public string mirror = null;
			public string msgbeep = null;
			public string newest = null;
			public string numberlist = null;
			public string ping = null;
			public string poiconv = null;
			public string pwdgen = null;
			public string qsort = null;
			public string rencase = null;
			public string search = null;
			public string sleep = null;
			public string sound = null;
			public string stopwatch = null;
			public string terminal = null;
			public string test = null;
			public string textmake = null;
			public string textproc = null;
			public string touch = null;
			public string trim = null;
			public string txtcode = null;
			public string udpping = null;
			public string validarg = null;

			public DeflateHelp() {
				DeflateResource dr = new DeflateResource(this);
				// Depends on ExeAsm already being set, so a DeflateHelp must only be created after
				// Main has assigned it.
				dr.SetClassValues(DeflateResource.ReadFile(ExeAsm, "EVVETIA.Deflate.Help.dfl") );
			}
		}

		// ------- Main Entry Point -------
		private static int Main() {
			// Runs outside the try, so culture and DebugMode are set before any exception message
			// is formatted; a failure here is not turned into exit code 255.
			Initialize();
			try {
				// Inside the try so that the finally pairs it with PowerStateNormal even when a
				// command throws.
				PowerStateNoSleep();
				ExeAsm = Assembly.GetExecutingAssembly();
				Args = new CmdLineArgs();
				// The first item read is discarded; the command name or help switch is the second.
				Args.GetNext();
				ArgFirst = Args.GetNext();
				// A command runs only if at least one more item follows its name. For example,
				// "crc" given alone goes to CommandHelp and prints the help for crc.
				if( Args.IsMore() ) { return CommandExec(); }
				return CommandHelp();
			} catch( Exception ex ) {
				// Catches the UserException for an unknown name as well as any failure inside a
				// command, and prints either the message or the full text, depending on DebugMode.
				Console.WriteLine( ExceptionMessage( ex ) );
			} finally {
				PowerStateNormal();
			}
			// Reached only after a caught exception.
			return 255;
		}

		// ------- System State -------
		public static void PowerStateNoSleep() {
			PowerState.RequestBegin(PowerState.Resource.System);
		}
		public static void PowerStateNormal() {
			PowerState.RequestEndAll(PowerState.Resource.System);
		}

		private static void Initialize() {
			DefaultCulture = Thread.CurrentThread.CurrentCulture;
			// All later formatting and parsing on this thread use the invariant culture, so output
			// does not depend on the user's regional settings.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
			Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
			string dbg = Environment.GetEnvironmentVariable("EVVETIA_DEBUG");
			DebugMode = ( dbg != null && dbg == "1" ) ? true : false;
		}

		public static string ExceptionMessage( Exception ex ) {
			return DebugMode ? ex.ToString() : ex.Message;
		}

		// ------- Command Help -------
		private static int CommandHelp() {
			// Lowercased copy for case-insensitive matching, so "/M" or "CRC" behave like "/m" or
			// "crc"; "/?" is tested on ArgFirst itself, which gives the same result for that
			// string.
			string cmd = ArgFirst==null ? null : ArgFirst.ToLowerInvariant();
			bool help = (ArgFirst==null || ArgFirst=="/?") ? true : false;
			bool c_man = cmd=="/m" ? true : false;
			// The conditional operator binds more loosely than ||, so this evaluates (c_man ||
			// cmd=="/h"). As a result man is true for both /h and /m, and /m also writes to a
			// file.
			bool man = c_man || cmd=="/h" ? true : false;
			// Created on every path, including the unknown-name path that throws below.
			DeflateHelp hlp = new DeflateHelp();
			if( help || man ) {
				FileStream strm = null;
				Txt.Writer mfile = null;
				// Defaults to the console; only for /m is it replaced by the manual file writer,
				// so the same Write calls serve both targets.
				TextWriter tw = Console.Out;
				try {
					if( c_man ) {
						// FileMode.Create makes or overwrites EVVETIA.Manual.txt in the current
						// directory. The BOM is written first, then the encoding is set and
						// writing is started, and only then is the Writer wrapped around the Txt.
						strm = Ext.Open( "EVVETIA.Manual.txt", FileMode.Create, FileAccess.Write, FileShare.None );
						Txt txt = new Txt( strm );
						txt.BomWrite(Txt.BomCode.UTF8);
						txt.SetEncoding( Txt.BomCreateEncoding(Txt.BomCode.UTF8,0) );
						txt.StartWrite();
						mfile = new Txt.Writer( txt );
						tw = mfile;
					}
					AssemblyTitleAttribute at = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(ExeAsm,typeof(AssemblyTitleAttribute));
					AssemblyCopyrightAttribute ac = (AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(ExeAsm,typeof(AssemblyCopyrightAttribute));
					AssemblyFileVersionAttribute av = (AssemblyFileVersionAttribute)Attribute.GetCustomAttribute(ExeAsm,typeof(AssemblyFileVersionAttribute));
					tw.WriteLine();
					tw.WriteLine( "{0} - Sample Author Command Line Utilities v{1}", at.Title, av.Version );
					tw.WriteLine( ac.Copyright );
					tw.Write( hlp.HelpEVVETIA );
					// /h and /m append every command's text, each followed by HelpSep and the last
					// by HelpLastSep; plain /? or no argument stops after the general text.
					if( man ) {
						string HelpSep = hlp.HelpSep;
						tw.Write( HelpSep );
						tw.Write( hlp.asmdata );tw.Write( HelpSep );
						tw.Write( hlp.bom );tw.Write( HelpSep );
						tw.Write( hlp.bytepatch );tw.Write( HelpSep );
						tw.Write( hlp.chartab );tw.Write( HelpSep );
						tw.Write( hlp.cmake );tw.Write( HelpSep );
						tw.Write( hlp.cmdqueue );tw.Write( HelpSep );
						tw.Write( hlp.cmdverify );tw.Write( HelpSep );
						tw.Write( hlp.compare );tw.Write( HelpSep );
						tw.Write( hlp.compdir );tw.Write( HelpSep );
						tw.Write( hlp.cond );tw.Write( HelpSep );
						tw.Write( hlp.crc );tw.Write( HelpSep );
						tw.Write( hlp.culture );tw.Write( HelpSep );
						tw.Write( hlp.datetime );tw.Write( HelpSep );
						tw.Write( hlp.daynumber );tw.Write( HelpSep );
						tw.Write( hlp.delall );tw.Write( HelpSep );
						tw.Write( hlp.delexcess );tw.Write( HelpSep );
						tw.Write( hlp.dosftime );tw.Write( HelpSep );
						tw.Write( hlp.dr );tw.Write( HelpSep );
						tw.Write( hlp.errexist );tw.Write( HelpSep );
						tw.Write( hlp.fileopen );tw.Write( HelpSep );
						tw.Write( hlp.files );tw.Write( HelpSep );
						tw.Write( hlp.filetest );tw.Write( HelpSep );
						tw.Write( hlp.frm );tw.Write( HelpSep );
						tw.Write( hlp.ftpsend );tw.Write( HelpSep );
						tw.Write( hlp.get );tw.Write( HelpSep );
						tw.Write( hlp.hex );tw.Write( HelpSep );
						tw.Write( hlp.hexview );tw.Write( HelpSep );
						tw.Write( hlp.hmake );tw.Write( HelpSep );
						tw.Write( hlp.imgconv );tw.Write( HelpSep );
						tw.Write( hlp.info );tw.Write( HelpSep );
						tw.Write( hlp.log );tw.Write( HelpSep );
						tw.Write( hlp.makelist );tw.Write( HelpSep );
						tw.Write( hlp.mirror );tw.Write( HelpSep );
						tw.Write( hlp.msgbeep );tw.Write( HelpSep );
						tw.Write( hlp.newest );tw.Write( HelpSep );
						tw.Write( hlp.numberlist );tw.Write( HelpSep );
						tw.Write( hlp.ping );tw.Write( HelpSep );
						tw.Write( hlp.poiconv );tw.Write( HelpSep );
						tw.Write( hlp.pwdgen );tw.Write( HelpSep );
						tw.Write( hlp.qsort );tw.Write( HelpSep );
						tw.Write( hlp.rencase );tw.Write( HelpSep );
						tw.Write( hlp.search );tw.Write( HelpSep );
						tw.Write( hlp.sleep );tw.Write( HelpSep );
						tw.Write( hlp.sound );tw.Write( HelpSep );
						tw.Write( hlp.stopwatch );tw.Write( HelpSep );
						tw.Write( hlp.terminal );tw.Write( HelpSep );
						tw.Write( hlp.test );tw.Write( HelpSep );
						tw.Write( hlp.textmake );tw.Write( HelpSep );
						tw.Write( hlp.textproc );tw.Write( HelpSep );
						tw.Write( hlp.touch );tw.Write( HelpSep );
						tw.Write( hlp.trim );tw.Write( HelpSep );
						tw.Write( hlp.txtcode );tw.Write( HelpSep );
						tw.Write( hlp.udpping );tw.Write( HelpSep );
						tw.Write( hlp.validarg );tw.Write( hlp.HelpLastSep );
					}
					// Flushed explicitly before the finally runs; there the writer is disposed
					// before the stream it writes into.
					if( c_man ) { mfile.Flush(); }
				} finally {
					if( mfile != null ) { mfile.Dispose(); }
					if( strm != null ) { strm.Dispose(); }
				}
			} else {  // Command-specific help
				// One command's help. Any name not listed throws UserException and Main returns
				// 255; this includes "debug", which CommandExec accepts but which has no help
				// entry.
				Console.WriteLine();
				switch( cmd ) {
					case "asmdata"   : Console.Write( hlp.asmdata ); break;
					case "bom"       : Console.Write( hlp.bom ); break;
					case "bytepatch" : Console.Write( hlp.bytepatch ); break;
					case "chartab"   : Console.Write( hlp.chartab ); break;
					case "cmake"     : Console.Write( hlp.cmake ); break;
					case "cmdqueue"  : Console.Write( hlp.cmdqueue ); break;
					case "cmdverify" : Console.Write( hlp.cmdverify ); break;
					case "compare"   : Console.Write( hlp.compare ); break;
					case "compdir"   : Console.Write( hlp.compdir ); break;
					case "cond"      : Console.Write( hlp.cond ); break;
					case "crc"       : Console.Write( hlp.crc ); break;
					case "culture"   : Console.Write( hlp.culture ); break;
					case "datetime"  : Console.Write( hlp.datetime ); break;
					case "daynumber" : Console.Write( hlp.daynumber ); break;
					case "delall"    : Console.Write( hlp.delall ); break;
					case "delexcess" : Console.Write( hlp.delexcess ); break;
					case "dosftime"  : Console.Write( hlp.dosftime ); break;
					case "dr"        : Console.Write( hlp.dr ); break;
					case "errexist"  : Console.Write( hlp.errexist ); break;
					case "fileopen"  : Console.Write( hlp.fileopen ); break;
					case "files"     : Console.Write( hlp.files ); break;
					case "filetest"  : Console.Write( hlp.filetest ); break;
					case "frm"       : Console.Write( hlp.frm ); break;
					case "ftpsend"   : Console.Write( hlp.ftpsend ); break;
					case "get"       : Console.Write( hlp.get ); break;
					case "hex"       : Console.Write( hlp.hex ); break;
					case "hexview"   : Console.Write( hlp.hexview ); break;
					case "hmake"     : Console.Write( hlp.hmake ); break;
					case "imgconv"   : Console.Write( hlp.imgconv ); break;
					case "info"      : Console.Write( hlp.info ); break;
					case "log"       : Console.Write( hlp.log ); break;
					case "makelist"  : Console.Write( hlp.makelist ); break;
					case "mirror"    : Console.Write( hlp.mirror ); break;
					case "msgbeep"   : Console.Write( hlp.msgbeep ); break;
					case "newest"    : Console.Write( hlp.newest ); break;
					case "numberlist": Console.Write( hlp.numberlist ); break;
					case "ping"      : Console.Write( hlp.ping ); break;
					case "poiconv"   : Console.Write( hlp.poiconv ); break;
					case "pwdgen"    : Console.Write( hlp.pwdgen ); break;
					case "qsort"     : Console.Write( hlp.qsort ); break;
					case "rencase"   : Console.Write( hlp.rencase ); break;
					case "search"    : Console.Write( hlp.search ); break;
					case "sleep"     : Console.Write( hlp.sleep ); break;
					case "sound"     : Console.Write( hlp.sound ); break;
					case "stopwatch" : Console.Write( hlp.stopwatch ); break;
					case "terminal"  : Console.Write( hlp.terminal ); break;
					case "test"      : Console.Write( hlp.test ); break;
					case "textmake"  : Console.Write( hlp.textmake ); break;
					case "textproc"  : Console.Write( hlp.textproc ); break;
					case "touch"     : Console.Write( hlp.touch ); break;
					case "trim"      : Console.Write( hlp.trim ); break;
					case "txtcode"   : Console.Write( hlp.txtcode ); break;
					case "udpping"   : Console.Write( hlp.udpping ); break;
					case "validarg"  : Console.Write( hlp.validarg ); break;
					default          : throw new UserException( "Unknown command: " + ArgFirst );
				}
			}
			// Only the manual file counts as success; help of any kind printed to the console
			// returns 255.
			return c_man ? 0 : 255;
		}

		// ------- Command Execution -------
		internal static int CommandExec() {
			ICommand cmd;
			// Case-insensitive dispatch to one ICommand per name. The value returned by CmdExe
			// passes through Main as the process exit code, and an unknown name throws so that
			// Main prints it and returns 255.
			switch( ArgFirst.ToLowerInvariant() ) {
				case "asmdata"   : cmd = new asmdata();   break;
				case "bom"       : cmd = new bom();       break;
				case "bytepatch" : cmd = new bytepatch(); break;
				case "chartab"   : cmd = new chartab();   break;
				case "cmake"     : cmd = new cmake();     break;
				case "cmdqueue"  : cmd = new cmdqueue();  break;
				case "cmdverify" : cmd = new cmdverify(); break;
				case "compare"   : cmd = new compare();   break;
				case "compdir"   : cmd = new compdir();   break;
				case "cond"      : cmd = new cond();      break;
				case "crc"       : cmd = new crc();       break;
				case "culture"   : cmd = new culture();   break;
				case "datetime"  : cmd = new datetime();  break;
				case "daynumber" : cmd = new daynumber(); break;
				case "delall"    : cmd = new delall();    break;
				case "delexcess" : cmd = new delexcess(); break;
				case "dosftime"  : cmd = new dosftime();  break;
				case "dr"        : cmd = new dr();        break;
				case "errexist"  : cmd = new errexist();  break;
				case "fileopen"  : cmd = new fileopen();  break;
				case "files"     : cmd = new files();     break;
				case "filetest"  : cmd = new filetest();  break;
				case "frm"       : cmd = new frm();       break;
				case "ftpsend"   : cmd = new ftpsend();   break;
				case "get"       : cmd = new get();       break;
				case "hex"       : cmd = new hex();       break;
				case "hexview"   : cmd = new hexview();   break;
				case "hmake"     : cmd = new hmake();     break;
				case "imgconv"   : cmd = new imgconv();   break;
				case "info"      : cmd = new info();      break;
				case "log"       : cmd = new log();       break;
				case "makelist"  : cmd = new makelist();  break;
				case "mirror"    : cmd = new mirror();    break;
				case "msgbeep"   : cmd = new msgbeep();   break;
				case "newest"    : cmd = new newest();    break;
				case "numberlist": cmd = new numberlist();break;
				case "ping"      : cmd = new ping();      break;
				case "poiconv"   : cmd = new poiconv();   break;
				case "pwdgen"    : cmd = new pwdgen();    break;
				case "qsort"     : cmd = new qsort();     break;
				case "rencase"   : cmd = new rencase();   break;
				case "search"    : cmd = new search();    break;
				case "sleep"     : cmd = new sleep();     break;
				case "sound"     : cmd = new sound();     break;
				case "stopwatch" : cmd = new stopwatch(); break;
				case "terminal"  : cmd = new terminal();  break;
				case "test"      : cmd = new test();      break;
				case "textmake"  : cmd = new textmake();  break;
				case "textproc"  : cmd = new textproc();  break;
				case "touch"     : cmd = new touch();     break;
				case "trim"      : cmd = new trim();      break;
				case "txtcode"   : cmd = new txtcode();   break;
				case "udpping"   : cmd = new udpping();   break;
				case "validarg"  : cmd = new validarg();  break;
				case "debug"     : cmd = new debug();     break;
				default          : throw new UserException( "Unknown command: " + ArgFirst );
			}
			return cmd.CmdExe();
		}

	}
}
