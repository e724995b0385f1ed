/*
 * Mirrors a master directory tree onto a slave tree as a console command, and can also copy in the
 * other direction. StartUp parses the switches, the two roots and the exception paths. CmdExe then
 * runs Init and walks both trees depth-first through ProcDirs and ProcOneDir, which list both
 * sides with MakeList, pair entries by case-insensitive name, and copy, delete or prompt for each
 * pair. Copies go through CopyFileTick and the recursive CopyDirAllWheel, and deletions through
 * KillDirAllWheel. While work runs, a timer thread draws a spinning wheel and watches for Escape;
 * every prompt is bracketed by WheelEnd and WheelBegin, which share WheelLock and WheelState with
 * that thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Media;
using System.ComponentModel;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Teltavan;
using Teltavan.File;
using Teltavan.Time;
using Teltavan.Win32;

namespace EVVETIA
{
	/// <summary>
	/// Holds all state for one mirror run, with CmdExe as the entry point; the fields are set in
	/// StartUp, Init and CmdExe, not in a constructor.
	/// </summary>
	public class mirror : ICommand
	{
		/// <summary>
		/// Roots as normalized by StartUp; entry names are appended straight onto them, so they are
		/// used as directory prefixes.
		/// </summary>
		private string
			ArgPathMaster,
			ArgPathSlave;

		/// <summary>
		/// Set by CheckPathForTarget; when true, Init appends a backslash to the slave root and
		/// creates that directory if it is missing.
		/// </summary>
		private bool
			SlaveHasName;

		/// <summary>
		/// Uppercase exclusion strings built in StartUp: ExceptMaster and ExceptSlave hold
		/// full-path prefixes for one side each, and ExceptBoth holds fragments matched anywhere in
		/// either side's path.
		/// </summary>
		private List<string>
			ExceptMaster,
			ExceptSlave,
			ExceptBoth;

		/// <summary>
		/// Tolerance passed to CS.CompareFileTime; FAT unless /H or /R followed by F, U or N
		/// changes it.
		/// </summary>
		private CS.FileTimeResolution
			FileTimeRes;

		/// <summary>
		/// Single-letter switches. OptC, OptD and OptA exclude each other, and OptF is set by any
		/// /F mask and also turns off directory handling.
		/// </summary>
		private bool
			OptC,
			OptD,
			OptA,
			OptE,
			OptP,
			OptT,
			OptU,
			OptF;

		/// <summary>
		/// Masks enumerated in each directory; a single "*" unless /F masks were given.
		/// </summary>
		private List<string>
			MaskArg;

		/// <summary>
		/// During the run TickExecute holds the start timestamp and afterwards the elapsed time;
		/// TickCopy sums only time inside copies; TickBeepTime is the prompt beep interval in
		/// Stopwatch ticks, zero for none.
		/// </summary>
		private long
			TotalSize,
			TotalFiles,
			TickExecute,
			TickCopy,
			TickBeepTime;

		/// <summary>
		/// Set by /NE: files whose times compare equal are recopied from master whatever their
		/// lengths.
		/// </summary>
		private bool
			OptNE;

		/// <summary>
		/// True when setting the cursor visibility failed; it disables the wheel and key polling
		/// and makes any prompt throw.
		/// </summary>
		private bool
			ConsoleOutputRedirected;

		/// <summary>
		/// Guards WheelState, WheelEscape and the wheel's console writes, which the timer callback
		/// and the main thread share.
		/// </summary>
		private object WheelLock = new object();

		private Cpy.AsynchronousFileIO AsyncFileIO;
		private ThreadTimer WheelTimer;

		/// <summary>
		/// -1 while the wheel is stopped; otherwise a counter whose low two bits choose the glyph.
		/// </summary>
		private int WheelState;

		/// <summary>
		/// Each glyph starts with a backspace, so it overwrites the previous glyph or the
		/// placeholder space written by WheelBegin.
		/// </summary>
		private string[] WheelString =
			new string[]{ "\b-", "\b\\", "\b|", "\b/" };

		/// <summary>
		/// Set by the timer thread when it sees Escape; WheelProgress turns it into an AskQuit
		/// prompt and WheelEnd clears it.
		/// </summary>
		private bool WheelEscape;

		/// <summary>
		/// One directory entry. Entries are ordered and matched by NameUpper with an ordinal
		/// compare, so names that differ only in case pair up across master and slave, while
		/// NameOriginal keeps the real spelling for building paths.
		/// </summary>
		private class DirData : IComparable<DirData>
		{
			/// <summary>
			/// Marks an entry already handled by ProcOneDir, so the slave pass skips it and the
			/// master pass does not recurse into it.
			/// </summary>
			public bool
				Processed;

			public FileAttributes
				Attributes;

			public DateTime
				FileTime;

			public long
				Length;

			public string
				NameOriginal,
				NameUpper;

			public DirData( FindData fd )
			{
				Processed = false;
				Attributes = fd.Attributes;
				FileTime = fd.LastWriteTimeUtc;
				Length = fd.Length;
				NameOriginal = fd.Name;
				NameUpper = fd.Name.ToUpperInvariant();
			}

			/// <summary>
			/// Builds a search probe only; just NameUpper carries meaning.
			/// </summary>
			public DirData( string SearchName )
			{
				Processed = false;
				Attributes = FileAttributes.Normal;
				FileTime = DateTime.MinValue;
				Length = 0;
				NameOriginal = null;
				NameUpper = SearchName.ToUpperInvariant();
			}

			public int CompareTo( DirData Other )
			{
				return String.CompareOrdinal( NameUpper, Other.NameUpper );
			}

			/// <summary>
			/// Works only on a list kept sorted by CompareTo, as MakeList builds it; returns the
			/// index, or a negative value when the name is absent.
			/// </summary>
			public static int Search( List<DirData> RecList, string Find )
			{
				DirData o = new DirData( Find );
				return RecList.BinarySearch( o );
			}
		}

		/// <summary>
		/// Runs the mirror and returns 0 on success, or 1 after printing a failure. StartUp is
		/// called outside the try, so argument errors propagate to the caller. On both paths the
		/// wheel and the asynchronous I/O are disposed before the cursor is restored.
		/// </summary>
		public int CmdExe()
		{
			StartUp();

			AsyncFileIO = null;
			WheelTimer = null;
			WheelState = -1;
			WheelEscape = false;

			ConsoleOutputRedirected = false;
			// Setting the cursor fails when there is no real console, and that is how redirected
			// output is detected.
			try
			{
				Console.CursorVisible = false;
			}
			catch
			{
				ConsoleOutputRedirected = true;
			}

			try
			{
				// Created before Init, so CopyFileTick and the Ctrl+A abort in WheelProc have an
				// object to use.
				AsyncFileIO = new Cpy.AsynchronousFileIO( 4 );
				WheelTimer = new ThreadTimer( WheelProc );
				Init();
				WheelBegin();
				// The prompt methods add their waiting time to this start timestamp, moving it
				// later, so the subtraction after ProcDirs leaves out time spent waiting for the
				// user.
				TickExecute = Stopwatch.GetTimestamp();
				ProcDirs( ArgPathMaster, ArgPathSlave );
				TickExecute = Stopwatch.GetTimestamp() - TickExecute;
			}
			catch( Exception exc )
			{
				WheelDispose();
				if( AsyncFileIO != null )
				{
					AsyncFileIO.Dispose();
				}

				Console.WriteLine( "Mirror error:" );
				Console.WriteLine( EVVETIA.ExceptionMessage(exc) );
				if( !ConsoleOutputRedirected )
				{
					// /E pauses only on error, while /P pauses after either outcome.
					if( OptE || OptP )
					{
						PausePrompt();
					}
					Console.CursorVisible = true;
				}
				return 1;
			}
			WheelDispose();
			if( AsyncFileIO != null )
			{
				AsyncFileIO.Dispose();
			}

			OutputResult();
			if( !ConsoleOutputRedirected )
			{
				if( OptP )
				{
					PausePrompt();
				}
				Console.CursorVisible = true;
			}
			return 0;
		}

		/// <summary>
		/// Prints the elapsed seconds, the file count, the byte total and a throughput based only
		/// on copy time. For example, 10,000,000 bytes with TickCopy equal to two seconds of ticks
		/// gives 5,000,000 bytes per second before SizeToString formats it.
		/// </summary>
		private void OutputResult()
		{
			StringBuilder
				sb;

			sb = new StringBuilder( 128 );
			sb.Append( "Mirror done. Execute time " );
			double ts = ((double)TickExecute / (double)Stopwatch.Frequency);
			sb.Append( ts.ToString( "F3", CultureInfo.InvariantCulture ) );
			sb.Append( " seconds. " );
			sb.Append( TotalFiles.ToString() );
			sb.Append( " files and " );
			ts = TotalSize;
			sb.Append( Ext.SizeToString( ts ) );
			sb.Append( " copied at " );
			// Forcing a zero TickCopy to 1 prevents division by zero when nothing was copied.
			if( TickCopy == 0 )
			{
				TickCopy = 1;
			}
			ts = ts / TickCopy * ((double)Stopwatch.Frequency);
			sb.Append( Ext.SizeToString( ts ) );
			sb.Append( "/s." );
			Console.WriteLine( sb.ToString() );
		}

		/// <summary>
		/// Prints the pair, creates a named slave root if it is absent, optionally stamps the
		/// master root, and zeroes the counters before the walk.
		/// </summary>
		private void Init()
		{
			DateTime
				Dt;

			string
				Format;

			string
				OldArgPathSlave;

			// The path without the added backslash is kept for the existence check and for
			// CreateDirectory.
			OldArgPathSlave = ArgPathSlave;
			if( SlaveHasName )
			{
				ArgPathSlave += "\\";
			}
			Console.WriteLine( "Mirror \"" + ArgPathMaster + "\" to \"" + ArgPathSlave + "\"" );

			if( SlaveHasName &&
				!Ext.Exist( OldArgPathSlave, true, false, false ) )
			{
				API.CreateDirectory( OldArgPathSlave );
			}

			// /T writes the current local time to !mirror!.txt in the master root before any
			// scanning, so the scan sees that file like any other entry.
			if( OptT )
			{
				Dt = DateTime.Now;
				Format = "yyyy'-'MM'-'dd HH':'mm':'ss'.'fffffff";
				Ext.WriteAllText( ArgPathMaster + "!mirror!.txt", Dt.ToString( Format, CultureInfo.InvariantCulture ) + "\r\n", Teltavan.File.Txt.BomCode.None, 0 );
			}
			TotalSize = 0;
			TotalFiles = 0;
			TickCopy = 0;
		}

		/// <summary>
		/// Depth-first walk: each level is fully processed before recursing into the master
		/// subdirectories that ProcOneDir returned; a null list, which happens under /F, stops
		/// recursion.
		/// </summary>
		private void ProcDirs( string BaseMaster, string BaseSlave )
		{
			List<string>
				BaseList;

			BaseList = ProcOneDir( BaseMaster, BaseSlave );
			if( BaseList != null )
			{
				foreach( string d in BaseList )
				{
					ProcDirs
					(
						BaseMaster + d + '\\',
						BaseSlave + d + '\\'
					);
				}
			}
		}

		/// <summary>
		/// Enumerates Path once per mask and merges the results into a list sorted by NameUpper. An
		/// entry matched by several masks is kept once, from the first mask that found it, and
		/// binary insertion keeps the order that DirData.Search needs.
		/// </summary>
		private List<DirData> MakeList( string Path )
		{
			FindFile
				ff;

			int
				idx;

			List<DirData>
				ret;

			DirData
				dd;

			ret = new List<DirData>( 256 );
			foreach( string s in MaskArg )
			{
				ff = new FindFile
				(
					Path + s
				);
				try
				{
					foreach( FindData fd in ff )
					{
						WheelProgress();
						dd = new DirData( fd );
						idx = ret.BinarySearch( dd );
						if( idx < 0 )
						{
							ret.Insert( ~idx, dd );
						}
					}
				}
				finally
				{
					if( ff != null )
					{
						ff.Dispose();
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Rejects hidden or system entries, directories under /F, and paths that match an
		/// exception. Paths are uppercased and directories get a trailing backslash, so the prefix
		/// "C:\DATA\TMP\" excludes that directory and everything inside it. The one-side lists
		/// match as prefixes, and ExceptBoth matches as a substring of the same string.
		/// </summary>
		private bool AllowedEntry( string FullPath, FileAttributes Attrib, bool IsMaster )
		{
			int
				idx,
				Max;

			string
				FilterString = null;

			if( ((Attrib & FileAttributes.Hidden) != 0) ||
				((Attrib & FileAttributes.System) != 0) )
			{
				return false;
			}

			if( OptF && ((Attrib & FileAttributes.Directory) != 0) )
			{
				return false;
			}

			if( IsMaster )
			{
				Max = ExceptMaster.Count;
				if( Max > 0 )
				{
					FilterString = FullPath.ToUpperInvariant();
					if( (Attrib & FileAttributes.Directory) != 0 )
					{
						FilterString += '\\';
					}
					for( idx = 0; idx < Max; idx++ )
					{
						if( FilterString.StartsWith(
							ExceptMaster[idx],
							StringComparison.Ordinal ) )
						{
							return false;
						}
					}
				}
			}
			else
			{
				Max = ExceptSlave.Count;
				if( Max > 0 )
				{
					FilterString = FullPath.ToUpperInvariant();
					if( (Attrib & FileAttributes.Directory) != 0 )
					{
						FilterString += '\\';
					}
					for( idx = 0; idx < Max; idx++ )
					{
						if( FilterString.StartsWith(
							ExceptSlave[idx],
							StringComparison.Ordinal ) )
						{
							return false;
						}
					}
				}
			}

			Max = ExceptBoth.Count;
			if( Max > 0 )
			{
				// The uppercase string may already exist from the one-side check; it is built here
				// only when that side had no exceptions.
				if( FilterString == null )
				{
					FilterString = FullPath.ToUpperInvariant();
					if( (Attrib & FileAttributes.Directory) != 0 )
					{
						FilterString += '\\';
					}
				}
				for( idx = 0; idx < Max; idx++ )
				{
					if( FilterString.IndexOf( ExceptBoth[idx],
						StringComparison.Ordinal ) >= 0 )
					{
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Handles one directory pair and returns the master subdirectories still to descend into.
		/// Pass one walks master entries and pairs each with a slave entry. Pass two offers
		/// slave-only entries for copying to master or deleting. The result lists directories
		/// present on both sides.
		/// </summary>
		private List<string> ProcOneDir( string BaseMaster, string BaseSlave )
		{
			int
				MastCmp,
				idx;

			string
				Master,
				Slave,
				SubDir;

			List<DirData>
				MasterList,
				SlaveList;

			DirData
				SlaveRec,
				Ent;

			List<string>
				Ret;

			MasterList = MakeList( BaseMaster );
			SlaveList = MakeList( BaseSlave );

			foreach( DirData m in MasterList )
			{
				WheelProgress();
				Master = BaseMaster + m.NameOriginal;
				if( AllowedEntry(Master,m.Attributes,true) )
				{
					SlaveRec = null;
					Slave = null;
					// The slave entry is marked as soon as it is matched, even if it is a
					// directory or is later ignored, which keeps it out of the slave-only pass.
					idx = DirData.Search( SlaveList, m.NameUpper );
					if( idx >= 0 )
					{
						SlaveRec = SlaveList[idx];
						SlaveRec.Processed = true;
						Slave = BaseSlave + SlaveRec.NameOriginal;
					}
					if( (m.Attributes & FileAttributes.Directory) == 0 )
					{
						m.Processed = true;
						if( (SlaveRec != null) &&
							((SlaveRec.Attributes & FileAttributes.Directory) == 0) )
						{
							// A non-positive result prints the master path and leads to copying
							// master over slave unless a prompt chooses otherwise; a positive
							// result prints the slave path and asks which side wins.
							MastCmp = CS.CompareFileTime( SlaveRec.FileTime,
								m.FileTime, FileTimeRes );
							// Equal times: /NE forces a copy from master, equal lengths mean
							// nothing to do, and a length mismatch under /C becomes the positive
							// case; otherwise the value stays zero and master is copied over
							// slave.
							if( MastCmp == 0 )
							{
								if( OptNE )
								{
									MastCmp = -1;
								}
								else if( SlaveRec.Length == m.Length )
								{
									continue;
								}
								else if( OptC )
								{
									MastCmp = 1;
								}
							}
						}
						else
						{
							// No slave file of this name: /U skips the entry, otherwise -2 marks
							// the case where the file is missing on the slave or the slave has a
							// directory there.
							if( OptU )
							{
								continue;
							}
							MastCmp = -2;
						}
						WheelEnd();
						Console.WriteLine( MastCmp <= 0 ? Master : Slave );
						// Only for -2: with /A the user may copy, delete the master file or skip;
						// without /A the code falls through to the copy.
						if( MastCmp < -1 )
						{
							if( OptA )
							{
								switch( AskCopyOrDelete( true ) )
								{
								case AskCopyOrDeleteReply.Copy:
									break;
								case AskCopyOrDeleteReply.Delete:
									WheelBegin();
									Ext.KillFile( Master, m.Attributes, false );
									continue;
								case AskCopyOrDeleteReply.Ignore:
									WheelBegin();
									continue;
								}
							}
						}
						else if( (MastCmp > 0) || OptA )
						{
							switch( AskMasterOrSlave( MastCmp <= 0 ) )
							{
							case AskMasterOrSlaveReply.Slave:
								WheelBegin();
								if( (m.Attributes & FileAttributes.ReadOnly) != 0 )
								{
									API.SetFileAttrib( Master, m.Attributes & ~FileAttributes.ReadOnly );
								}
								Master = BaseMaster + SlaveRec.NameOriginal;
								TotalSize += SlaveRec.Length;
								TotalFiles++;
								CopyFileTick( Slave, Master, false );
								continue;
							case AskMasterOrSlaveReply.Ignore:
								WheelBegin();
								continue;
							}
						}
						// Copy from master: a slave directory of the same name is first deleted
						// recursively, and a read-only slave file is made writable before the
						// overwrite; the slave path is rebuilt with the master's spelling.
						WheelBegin();
						if( SlaveRec != null )
						{
							if( (SlaveRec.Attributes & FileAttributes.Directory) != 0 )
							{
								KillDirAllWheel( Slave );
							}
							else if( (SlaveRec.Attributes & FileAttributes.ReadOnly) != 0 )
							{
								API.SetFileAttrib( Slave, SlaveRec.Attributes & ~FileAttributes.ReadOnly );
							}
						}
						Slave = BaseSlave + m.NameOriginal;
						TotalSize += m.Length;
						TotalFiles++;
						CopyFileTick( Master, Slave, false );
					}
					else
					{
						// A slave directory of the same name means both sides exist; the entry
						// stays unprocessed so it is returned for recursion.
						if( (SlaveRec != null) &&
							((SlaveRec.Attributes & FileAttributes.Directory) != 0) )
						{
							continue;
						}
						// The directory is missing on the slave, or the slave has a file of that
						// name. The entry is marked processed so it is never recursed into: it is
						// copied whole here, deleted, ignored, or left alone under /U.
						m.Processed = true;
						if( !OptU )
						{
							WheelEnd();
							Console.WriteLine( Master + '\\' );
							if( OptA )
							{
								switch( AskCopyOrDelete( true ) )
								{
								case AskCopyOrDeleteReply.Copy:
									break;
								case AskCopyOrDeleteReply.Delete:
									WheelBegin();
									KillDirAllWheel( Master );
									continue;
								case AskCopyOrDeleteReply.Ignore:
									WheelBegin();
									continue;
								}
							}
							WheelBegin();
							if( SlaveRec != null )
							{
								// A slave file with the directory's name is removed before the
								// whole tree is copied with the master exceptions applied.
								Ext.KillFile( Slave, SlaveRec.Attributes, false );
							}
							Slave = BaseSlave + m.NameOriginal;
							CopyDirAllWheel( Master, Slave, true );
						}
					}
				}
			}

			// Slave-only pass: entries no master entry claimed, including names whose master entry
			// was filtered out; skipped under /U.
			if( !OptU )
			{
				foreach( DirData Mst in SlaveList )
				{
					WheelProgress();
					Slave = BaseSlave + Mst.NameOriginal;
					if( !Mst.Processed &&
						AllowedEntry(Slave,Mst.Attributes,false) )
					{
						WheelEnd();
						if( (Mst.Attributes & FileAttributes.Directory) == 0 )
						{
							Console.WriteLine( Slave );
						}
						else
						{
							Console.WriteLine( Slave + '\\' );
						}
						// Copy brings the slave entry to master, Delete removes it from the slave,
						// and Ignore restarts the wheel after the switch. /C answers Copy and /D
						// answers Delete without prompting.
						switch( AskCopyOrDelete( false ) )
						{
						case AskCopyOrDeleteReply.Copy:
							WheelBegin();
							// A master entry of the same name can exist here when the master
							// filters rejected it. It is cleared first: a directory is deleted, a
							// file is deleted when the slave item is a directory, and a read-only
							// file is made writable.
							idx = DirData.Search( MasterList, Mst.NameUpper );
							if( idx >= 0 )
							{
								Ent = MasterList[idx];
								Ent.Processed = true;
								SubDir = BaseMaster + Ent.NameOriginal;
								if( (Ent.Attributes & FileAttributes.Directory) != 0 )
								{
									KillDirAllWheel( SubDir );
								}
								else
								{
									if( (Mst.Attributes & FileAttributes.Directory) != 0 )
									{
										Ext.KillFile( SubDir, Ent.Attributes, false );
									}
									else if( (Ent.Attributes & FileAttributes.ReadOnly) != 0 )
									{
										API.SetFileAttrib( SubDir, Ent.Attributes & ~FileAttributes.ReadOnly );
									}
								}
							}
							SubDir = BaseMaster + Mst.NameOriginal;
							if( (Mst.Attributes & FileAttributes.Directory) == 0 )
							{
								TotalSize += Mst.Length;
								TotalFiles++;
								CopyFileTick( Slave, SubDir, false );
							}
							else
							{
								CopyDirAllWheel( Slave, SubDir, false );
							}
							continue;
						case AskCopyOrDeleteReply.Delete:
							WheelBegin();
							if( (Mst.Attributes & FileAttributes.Directory) == 0 )
							{
								Ext.KillFile( Slave, Mst.Attributes, false );
							}
							else
							{
								KillDirAllWheel( Slave );
							}
							continue;
						case AskCopyOrDeleteReply.Ignore:
							break;
						default:
							continue;
						}
						WheelBegin();
					}
				}
			}

			// Under /F, AllowedEntry rejects every directory anyway, so null is returned and the
			// recursion stops.
			Ret = null;
			if( !OptF )
			{
				Ret = new List<string>( MasterList.Count );
				foreach( DirData r in MasterList )
				{
					if( (!r.Processed) &&
						((r.Attributes & FileAttributes.Directory) != 0) &&
						AllowedEntry(BaseMaster + r.NameOriginal,r.Attributes,true) )
					{
						Ret.Add( r.NameOriginal );
					}
				}
				Ret.TrimExcess();
			}
			return Ret;
		}

		/// <summary>
		/// Deletes a whole tree bottom-up with no filtering. Files are removed during enumeration,
		/// subdirectories are recursed into only after the search handle is closed, and the emptied
		/// directory is removed last.
		/// </summary>
		private void KillDirAllWheel( string PathRoot )
		{
			List<string>
				ls;

			string
				Path;

			ls = new List<string>( 256 );
			Path = PathRoot + '\\';
			using( FindFile ff = new FindFile( Path + "*" ) )
			{
				foreach( FindData fd in ff )
				{
					WheelProgress();
					if( (fd.Attributes & FileAttributes.Directory) != 0 )
					{
						ls.Add( fd.Name );
					}
					else
					{
						Ext.KillFile( Path + fd.Name, fd.Attributes, false );
					}
				}
			}

			ls.TrimExcess();
			foreach( string s in ls )
			{
				KillDirAllWheel( Path + s );
			}

			WheelProgress();
			Ext.KillDirTop( PathRoot, false );
		}

		/// <summary>
		/// Creates PathDst and copies the allowed content of PathSrc into it, recursing only after
		/// the enumeration closes. IsMaster selects which side's exceptions filter the source, and
		/// each file is counted and copied with FailIfExists set.
		/// </summary>
		private void CopyDirAllWheel( string PathSrc, string PathDst, bool IsMaster )
		{
			List<string>
				ls;

			string
				SrcPath,
				DstPath;

			WheelProgress();
			API.CreateDirectory( PathDst );
			ls = new List<string>( 256 );
			SrcPath = PathSrc + '\\';
			DstPath = PathDst + '\\';
			using( FindFile ff = new FindFile( SrcPath + "*" ) )
			{
				string
					FullSrc;

				foreach( FindData fd in ff )
				{
					WheelProgress();
					FullSrc = SrcPath + fd.Name;
					if( AllowedEntry(FullSrc,fd.Attributes,IsMaster) )
					{
						if( (fd.Attributes & FileAttributes.Directory) != 0 )
						{
							ls.Add( fd.Name );
						}
						else
						{
							TotalSize += fd.Length;
							TotalFiles++;
							CopyFileTick( FullSrc, DstPath + fd.Name, true );
						}
					} 
				}
			}

			ls.TrimExcess();
			foreach( string s in ls )
			{
				CopyDirAllWheel( SrcPath + s, DstPath + s, IsMaster );
			}
		}

		/// <summary>
		/// Adds the time of one copy to TickCopy and rethrows any failure as a UserException naming
		/// both paths; a failed copy adds no time.
		/// </summary>
		private void CopyFileTick( string PathSrc, string PathDst, bool FailIfExists )
		{
			long
				ts;

			ts = Stopwatch.GetTimestamp();
			try
			{
				Cpy.CopyFile( PathSrc, PathDst, FailIfExists, AsyncFileIO );
			}
			catch( Exception exc )
			{
				throw new UserException("File copy error of \"" + PathSrc + "\" to \"" + PathDst + "\":\r\n" + EVVETIA.ExceptionMessage(exc));
			}
			TickCopy += Stopwatch.GetTimestamp() - ts;
		}

		private enum AskCopyOrDeleteReply
		{
			Copy,Delete,Ignore
		}

		private enum AskMasterOrSlaveReply
		{
			Slave,Master,Ignore
		}

		private AskMasterOrSlaveReply AskMasterOrSlave( bool MasterIsNewer )
		{
			long
				StartTickExecute,
				TickPreviousBeep,
				TickCurrentBeep;

			int
				Len;

			if( OptC )
			{
				return AskMasterOrSlaveReply.Slave;
			}
			if( OptD )
			{
				return AskMasterOrSlaveReply.Master;
			}

			if( ConsoleOutputRedirected )
			{
				throw new UserException("Console output redirected. No user prompts.");
			}

			StartTickExecute = Stopwatch.GetTimestamp();
			TickPreviousBeep = StartTickExecute;
			Len = UserInteractBegin( MasterIsNewer ?
				"Copy from [M]aster, Copy from [S]lave, [I]gnore, [Q]uit ? " :
				"Copy from [S]lave, Copy from [M]aster, [I]gnore, [Q]uit ? " );
			while( true )
			{
				// Sleep(0) only gives up the rest of the time slice, so this loop polls
				// continuously.
				Thread.Sleep( 0 );
				switch( Keyb.GetAsInt() )
				{
				case (int)'S':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return AskMasterOrSlaveReply.Slave;
				case (int)'M':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return AskMasterOrSlaveReply.Master;
				case (int)'I':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return AskMasterOrSlaveReply.Ignore;
				case (int)'Q':
					UserInteractEnd( Len );
					throw new UserException("Terminating.");
				}
				if( TickBeepTime > 0 )
				{
					TickCurrentBeep = Stopwatch.GetTimestamp();
					if( (TickCurrentBeep - TickPreviousBeep) > TickBeepTime )
					{
						TickPreviousBeep = TickCurrentBeep;				
						SystemSounds.Asterisk.Play();
					}
				}
			}
		}

		/// <summary>
		/// Uses the same polling pattern as AskMasterOrSlave, for an entry found on one side only;
		/// the Master argument changes only the wording.
		/// </summary>
		private AskCopyOrDeleteReply AskCopyOrDelete( bool Master )
		{
			long
				StartTickExecute,
				TickPreviousBeep,
				TickCurrentBeep;

			int
				Len;

			if( OptC )
			{
				return AskCopyOrDeleteReply.Copy;
			}
			if( OptD )
			{
				return AskCopyOrDeleteReply.Delete;
			}

			if( ConsoleOutputRedirected )
			{
				throw new UserException("Console output redirected. No user prompts.");
			}

			StartTickExecute = Stopwatch.GetTimestamp();
			TickPreviousBeep = StartTickExecute;
			Len = UserInteractBegin( Master ?
				"[C]opy from master, [D]elete on master, [I]gnore, [Q]uit ? " :
				"[C]opy from slave, [D]elete on slave, [I]gnore, [Q]uit ? " );
			while( true )
			{
				Thread.Sleep( 0 );
				switch( Keyb.GetAsInt() )
				{
				case (int)'C':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return AskCopyOrDeleteReply.Copy;
				case (int)'D':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return AskCopyOrDeleteReply.Delete;
				case (int)'I':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return AskCopyOrDeleteReply.Ignore;
				case (int)'Q':
					UserInteractEnd( Len );
					throw new UserException("Terminating.");
				}
				if( TickBeepTime > 0 )
				{
					TickCurrentBeep = Stopwatch.GetTimestamp();
					if( (TickCurrentBeep - TickPreviousBeep) > TickBeepTime )
					{
						TickPreviousBeep = TickCurrentBeep;				
						SystemSounds.Asterisk.Play();
					}
				}
			}
		}

		/// <summary>
		/// Shown after Escape: P resumes, with the wait left out of the run time, and Q throws to
		/// stop the run.
		/// </summary>
		private void AskQuit()
		{
			long
				StartTickExecute,
				TickPreviousBeep,
				TickCurrentBeep;

			int
				Len;

			StartTickExecute = Stopwatch.GetTimestamp();
			TickPreviousBeep = StartTickExecute;
			Len = UserInteractBegin( "[ESC] pressed. [P]roceed or [Q]uit ? " );
			while( true )
			{
				Thread.Sleep( 0 );
				switch( Keyb.GetAsInt() )
				{
				case (int)'P':
					UserInteractEnd( Len );
					TickExecute += Stopwatch.GetTimestamp() - StartTickExecute;
					return;
				case (int)'Q':
					UserInteractEnd( Len );
					throw new UserException("Terminating.");
				}
				if( TickBeepTime > 0 )
				{
					TickCurrentBeep = Stopwatch.GetTimestamp();
					if( (TickCurrentBeep - TickPreviousBeep) > TickBeepTime )
					{
						TickPreviousBeep = TickCurrentBeep;				
						SystemSounds.Asterisk.Play();
					}
				}
			}
		}

		/// <summary>
		/// Waits for any key; it runs after the timed work, so it does not adjust TickExecute.
		/// </summary>
		private void PausePrompt()
		{
			long
				StartTickExecute,
				TickPreviousBeep,
				TickCurrentBeep;

			int
				Len;

			StartTickExecute = Stopwatch.GetTimestamp();
			TickPreviousBeep = StartTickExecute;
			Len = UserInteractBegin( "Press any key to continue ! " );
			while( true )
			{
				Thread.Sleep( 0 );
				if( Keyb.GetAsInt() != 0 )
				{
					UserInteractEnd( Len );
					return;
				}
				if( TickBeepTime > 0 )
				{
					TickCurrentBeep = Stopwatch.GetTimestamp();
					if( (TickCurrentBeep - TickPreviousBeep) > TickBeepTime )
					{
						TickPreviousBeep = TickCurrentBeep;				
						SystemSounds.Asterisk.Play();
					}
				}
			}
		}

		/// <summary>
		/// Prints the prompt, shows the cursor and returns the prompt length so UserInteractEnd can
		/// erase exactly that many characters; the two methods also pair the EVVETIA power-state
		/// calls.
		/// </summary>
		private int UserInteractBegin( string PromptMessage )
		{
			int
				Len;

			Len = PromptMessage.Length;
			Console.Write( PromptMessage );
			Console.CursorVisible = true;
			EVVETIA.PowerStateNormal();
			return Len;
		}

		private void UserInteractEnd( int PromptLength )
		{
			EVVETIA.PowerStateNoSleep();
			Console.CursorVisible = false;
			// Backspaces, spaces, then backspaces again, so a 40-character prompt is blanked and
			// the cursor ends where the prompt started.
			string Bs = new string( (char)0x08, PromptLength );
			string Sp = new string( (char)0x20, PromptLength );
			Console.Write( Bs );
			Console.Write( Sp );
			Console.Write( Bs );
		}

		/// <summary>
		/// Timer callback on another thread, idle while the wheel is stopped. It drains pending
		/// keys so Escape is seen even during a long copy, and Ctrl+A after Escape sets Abort on
		/// the asynchronous I/O.
		/// </summary>
		private void WheelProc( object state )
		{
			int
				K;

			lock( WheelLock )
			{
				if( WheelState >= 0 )
				{
					while( (K = Keyb.GetAsInt()) != 0 )
					{
						if( K == (int)KeybKeys.Escape )
						{
							WheelEscape = true;
							Console.WriteLine( '\b' + "[ESC] pressed, please wait or press [Ctrl]+[A] to abort file operations..." );
						}
						else if( WheelEscape && (K == (int)KeybKeys.CtrlA) )
						{
							AsyncFileIO.Abort = true;
						}
					}
					// Advances and wraps to 0..3: from WheelBegin's 65535, the first tick gives
					// 65536 & 3 = 0, the "-" glyph.
					++WheelState;
					WheelState &= 3;
					Console.Write( WheelString[WheelState] );
				}
			}
		}

		/// <summary>
		/// Starts the wheel with a placeholder space for the first glyph to overwrite; the first
		/// tick comes after 1000 ms, then one every 500 ms. It throws InternalException if the
		/// wheel is already running, so calls must alternate strictly with WheelEnd.
		/// </summary>
		private void WheelBegin()
		{
			if( !ConsoleOutputRedirected )
			{
				lock( WheelLock )
				{
					if( WheelState >= 0 )
					{
						throw new InternalException();
					}
					Console.CursorVisible = false;
					Console.Write( ' ' );
					WheelState = UInt16.MaxValue;
					WheelTimer.TT.Change( 1000, 500 );
				}
			}
		}

		/// <summary>
		/// Stops the timer before taking the lock, then clears the Escape flag and erases the
		/// glyph; on an already stopped wheel it only clears the flag.
		/// </summary>
		private void WheelEnd()
		{
			if( !ConsoleOutputRedirected )
			{
				WheelTimer.TT.Change( Timeout.Infinite, Timeout.Infinite );
				lock( WheelLock )
				{
					WheelEscape = false;
					if( WheelState >= 0 )
					{
						WheelState = -1;
						Console.Write( "\b \b" );
						Console.CursorVisible = true;
					}
				}
			}
		}

		/// <summary>
		/// Ends and releases the timer once; nulling the field makes later calls do nothing.
		/// </summary>
		private void WheelDispose()
		{
			if( WheelTimer != null )
			{
				WheelEnd();
				WheelTimer.Dispose();
				WheelTimer = null;
			}
		}

		/// <summary>
		/// Called on the main thread during scans and copies. It drains keys and checks the timer's
		/// Escape flag, and on Escape stops the wheel, runs AskQuit and restarts it, keeping the
		/// Begin/End pairing intact.
		/// </summary>
		private void WheelProgress()
		{
			int
				K;

			bool
				Esc;

			if( !ConsoleOutputRedirected )
			{
				lock( WheelLock )
				{
					Esc = WheelEscape;
					while( (K = Keyb.GetAsInt()) != 0 )
					{
						if( K == (int)KeybKeys.Escape )
						{
							Esc = true;
						}
					}
				}
				if( Esc )
				{
					WheelEnd();
					AskQuit();
					WheelBegin();
				}
			}
		}

		private UserException ArgumentError( int ArgNum, string ArgOption )
		{
			return new UserException( "Error in argument #" + ArgNum + " \"" + ArgOption + "\"." );
		}

		/// <summary>
		/// Resets every option, then reads the arguments in order: switches start with '/', the
		/// first plain argument is the master root, the second is the slave root, and any more are
		/// exceptions. It then requires both roots, rejects combining /C, /D and /A, and installs
		/// the default "*" mask when no /F was given.
		/// </summary>
		private void StartUp()
		{
			int
				ArgNum = 0;

			int
				PathNum = 0;

			int
				Cnt;

			string
				ArgOption;

			int
				ArgLen;

			int
				Num;

			string
				Master = null;

			string
				Slave = null;
			
			SlaveHasName = false;
			ExceptMaster = new List<string>(8);
			ExceptSlave = new List<string>(8);
			ExceptBoth = new List<string>(8);
			FileTimeRes = CS.FileTimeResolution.FAT;

			OptC = false;
			OptD = false;
			OptA = false;
			OptE = false;
			OptP = false;
			OptT = false;
			OptU = false;
			OptF = false;
			OptNE = false;
			TickBeepTime = 0;

			while( (ArgOption = EVVETIA.Args.GetNext()) != null )
			{
				ArgNum++;
				ArgLen = ArgOption.Length;
				if( ArgLen <= 0 )
				{
					throw ArgumentError( ArgNum, ArgOption );
				}
				if( ArgOption[0] == '/' )
				{
					// ArgLen now counts the characters after the switch letter: zero means a bare
					// flag such as "/C", and a lone "/" is an error.
					ArgLen -= 2;
					if( ArgLen < 0 )
					{
						throw ArgumentError( ArgNum, ArgOption );
					}
					if( ArgLen == 0 )
					{
						switch( Char.ToUpperInvariant(ArgOption[1]) )
						{
						// These letters are rejected in bare form; B and F take a value.
						case 'B':
						case 'F':
						case 'G':
							throw ArgumentError( ArgNum, ArgOption );
						case 'C':
							OptC = true;
							break;
						case 'D':
							OptD = true;
							break;
						case 'A':
							OptA = true;
							break;
						case 'E':
							OptE = true;
							break;
						case 'P':
							OptP = true;
							break;
						case 'T':
							OptT = true;
							break;
						case 'U':
							OptU = true;
							break;
						case 'H':
							FileTimeRes = CS.FileTimeResolution.NTFS;
							break;
						default:
							throw ArgumentError( ArgNum, ArgOption );
						}
						continue;
					}
					switch( Char.ToUpperInvariant(ArgOption[1]) )
					{
					case 'B':
						if( !Format.Int32TryParseArgOptHex( ArgOption.Substring(2), out Num ) ||
							(Num < 0) || (Num > 3600) )
						{
							throw ArgumentError( ArgNum, ArgOption );
						}
						// Seconds become Stopwatch ticks: "/B5" gives 5 * Stopwatch.Frequency, a
						// beep every five seconds while a prompt waits, and 0 leaves beeping off.
						TickBeepTime = Convert.ToInt64(Num) * Stopwatch.Frequency;
						break;
					case 'F':
						string Filter;
						// The first /F replaces the default mask list, and later /F options add
						// more masks.
						if( !OptF )
						{
							MaskArg = new List<string>( 8 );
							OptF = true;
						}
						Filter = ArgOption.Substring(2);
						if( !Teltavan.File.Parse.CheckFileNameMask( ref Filter ) )
						{
							throw ArgumentError( ArgNum, ArgOption );
						}
						MaskArg.Add( Filter );
						break;
					// /R takes exactly one more letter: F, U or N for the time resolution.
					case 'R':
						if( ArgLen != 1 )
						{
							throw ArgumentError( ArgNum, ArgOption );
						}
						switch( Char.ToUpperInvariant(ArgOption[2]) )
						{
						case 'F':
							FileTimeRes = CS.FileTimeResolution.FAT;
							break;
						case 'U':
							FileTimeRes = CS.FileTimeResolution.UNIX;
							break;
						case 'N':
							FileTimeRes = CS.FileTimeResolution.NTFS;
							break;
						default:
							throw ArgumentError( ArgNum, ArgOption );
						}
						break;
					case 'N':
						if( ArgLen != 1 )
						{
							throw ArgumentError( ArgNum, ArgOption );
						}
						switch( Char.ToUpperInvariant(ArgOption[2]) )
						{
						case 'E':
							OptNE = true;
							break;
						default:
							throw ArgumentError( ArgNum, ArgOption );
						}
						break;
					default:
						throw ArgumentError( ArgNum, ArgOption );
					}
				}
				else
				{
					if( PathNum == 0 )
					{
						ArgPathMaster = ArgOption;
						if( !Teltavan.File.Parse.CheckPathForNoName( ref ArgPathMaster, true, true ) )
						{
							throw ArgumentError( ArgNum, ArgOption );
						}
						Master = ArgPathMaster.ToUpperInvariant();
					}
					else if( PathNum == 1 )
					{
						ArgPathSlave = ArgOption;
						if( !Teltavan.File.Parse.CheckPathForTarget( ref ArgPathSlave, out SlaveHasName, true, true ) )
						{
							throw ArgumentError( ArgNum, ArgOption );
						}
						Slave = ArgPathSlave.ToUpperInvariant();
						if( SlaveHasName )
						{
							Slave += '\\';
						}
						// An ordinal prefix test in both directions on the uppercased roots
						// rejects a pair where one root contains the other, such as C:\A\ and
						// C:\A\B\.
						if( Master.StartsWith(Slave,StringComparison.Ordinal) ||
							Slave.StartsWith(Master,StringComparison.Ordinal) )
						{
							throw new UserException( "Master/Slave paths include each other." );
						}
					}
					else
					{
						string Exc;

						Exc = ArgOption.ToUpperInvariant();
						// A leading "*" makes a root-relative exception for both sides. Leading
						// backslashes are stripped and the rest is appended to each uppercased
						// root, so "*\TEMP" adds root plus "TEMP" to each list; an empty remainder
						// is an error.
						if( Exc.StartsWith("*",StringComparison.Ordinal) )
						{
							Exc = Exc.Substring(1);
							for( ; Exc.StartsWith("\\",StringComparison.Ordinal); Exc = Exc.Substring(1) )
							{
							}
							if( Exc.Length < 1 )
							{
								throw ArgumentError( ArgNum, ArgOption );
							}
							ExceptMaster.Add( Master + Exc );
							ExceptSlave.Add( Slave + Exc );
						}
						else if( Exc.StartsWith(Master,StringComparison.Ordinal) )
						{
							ExceptMaster.Add( Exc );
						}
						else if( Exc.StartsWith(Slave,StringComparison.Ordinal) )
						{
							ExceptSlave.Add( Exc );
						}
						else
						{
							ExceptBoth.Add( Exc );
						}
					}
					PathNum++;
				}
			}
			ExceptMaster.TrimExcess();
			ExceptSlave.TrimExcess();
			ExceptBoth.TrimExcess();
			if( PathNum < 2 )
			{
				throw new UserException( "Missing arguments." );
			}
			Cnt = 0;
			if( OptC )
			{
				Cnt++;
			}
			if( OptD )
			{
				Cnt++;
			}
			if( OptA )
			{
				Cnt++;
			}
			if( Cnt > 1 )
			{
				throw new UserException( "Only one of the options /c, /d and /a may be used." );
			}
			if( !OptF )
			{
				MaskArg = new List<string>( 1 );
				MaskArg.Add( "*" );
			}
		}
	}
}
