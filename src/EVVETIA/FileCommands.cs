/*
 * Four console commands that each run StartUp first, which pulls arguments one at a time from
 * EVVETIA.Args.GetNext into private fields, and then do their work. dosftime walks directories,
 * rounds file timestamps to the grid DOS times can hold, prints files whose times would change
 * and, with /X, writes the rounded times back. dr lists directory entries through a composite
 * format string, with attribute filters, date formats, a time zone shift and an optional encoded
 * output file. files checks a directory against a description text file and appends a line for
 * each entry it lacks, and frm creates, views or extracts FRM container files built from numbered
 * blocks.
 */
using System;
using System.IO;

namespace EVVETIA
{
	/// <summary>
	/// dosftime command class
	/// </summary>
	public class dosftime : ICommand
	{
		/// <summary>
		/// One path argument, split into a directory part that ends in a separator and a file mask
		/// that ProcDir hands to FindFile.
		/// </summary>
		private class CPathArg
		{
			public string PathDir;
			public string PathMask;
		}

		private System.Collections.Generic.List<dosftime.CPathArg> PathArg;

		/// <summary>
		/// Set by /S (recurse into subdirectories), /A (also round creation and last access times)
		/// and /X (write the rounded times; without it files are only listed).
		/// </summary>
		private bool OptS;
		private bool OptA;
		private bool OptX;

		public int CmdExe()
		{
			StartUp();

			foreach (dosftime.CPathArg Arg in PathArg)
			{
				ProcDir(Arg.PathDir, Arg.PathMask);
			}

			return 0;
		}

		/// <summary>
		/// Recursive: handles one directory, then calls itself for each subdirectory with the same
		/// mask, appending a backslash to build the next PathDir.
		/// </summary>
		private void ProcDir(string PathDir, string PathMask)
		{
			System.Collections.Generic.List<string> LsDir;
			Teltavan.File.FindFile fFind;
			System.IO.FileAttributes fAttr;
			bool RecChg, DoSubDir;
			string FilePathName;

			LsDir = null;
			// With mask "*" the same enumeration already returns the subdirectories, so they are
			// collected on the fly; with any other mask QuickDirs is called afterwards to list
			// them.
			DoSubDir = OptS && PathMask == "*";
			if (DoSubDir)
			{
				LsDir = new System.Collections.Generic.List<string>(256);
			}

			using (fFind = new Teltavan.File.FindFile(PathDir + PathMask))
			{
				foreach (Teltavan.File.FindData RecFind in fFind)
				{
					fAttr = RecFind.Attributes;

					// Directories are never rounded or printed, only remembered for recursion.
					if ((fAttr & System.IO.FileAttributes.Directory) != 0)
					{
						if (DoSubDir)
						{
							LsDir.Add(RecFind.Name);
						}

						continue;
					}

					// LastWriteTime

					RecChg = CheckTime(ref RecFind.LastWriteTimeUtc, 20000000L);

					// CreationTime, LastAccessTime

					if (OptA)
					{
						// The non-short-circuit | makes every CheckTime call run, so each time is
						// rounded even when an earlier one already changed. Last access time uses
						// a grid of one day.
						RecChg = CheckTime(ref RecFind.CreationTimeUtc, 20000000L) | RecChg;
						RecChg = CheckTime(ref RecFind.LastAccessTimeUtc, TimeSpan.TicksPerDay) | RecChg;
					}
					else
					{
						// Without /A both times are set to tick zero before SetFileTimeUtc
						// receives them, so only the write time carries a rounded value.
						RecFind.CreationTimeUtc = new System.DateTime(0L, System.DateTimeKind.Utc);
						RecFind.LastAccessTimeUtc = new System.DateTime(0L, System.DateTimeKind.Utc);
					}

					// set time

					if (RecChg)
					{
						// PathDir comes from SplitPathForDir or from the recursion and ends in a
						// backslash, so plain concatenation gives the full name.
						FilePathName = PathDir + RecFind.Name;
						Console.WriteLine(FilePathName);

						if (OptX)
						{
							Teltavan.File.Ext.SetFileTimeUtc(FilePathName, RecFind.CreationTimeUtc, RecFind.LastAccessTimeUtc, RecFind.LastWriteTimeUtc);
						}
					}
				}
			}

			if (OptS)
			{
				if (LsDir == null)
				{
					LsDir = Teltavan.File.FindFile.QuickDirs(PathDir, true);
				}
				LsDir.TrimExcess();

				foreach (string Dir in LsDir)
				{
					ProcDir(PathDir + Dir + @"\", PathMask);
				}
			}
		}

		/// <summary>
		/// Rounds dt in place to the nearest multiple of Precision and returns true only when that
		/// changed it. Times outside the DOS range are clamped and times already on the grid are
		/// set to tick zero; both return false. Example with Precision 20000000 (two seconds):
		/// ticks 1030000000 give Units 51 and Rest 10000000, which is not more than half, so dt
		/// becomes 1020000000; Rest 15000000 would round up to 1040000000.
		/// </summary>
		private bool CheckTime(ref System.DateTime dt, long Precision)
		{
			if (dt.Ticks < Teltavan.Time.CS.DosMinDateTime.Ticks)
			{
				dt = Teltavan.Time.CS.DosMinDateTime;
				return false;
			}
			if (dt.Ticks > Teltavan.Time.CS.DosMaxDateTime.Ticks)
			{
				dt = Teltavan.Time.CS.DosMaxDateTime;
				return false;
			}

			long Units, Rest;

			Units = Math.DivRem(dt.Ticks, Precision, out Rest);

			if (Rest == 0)
			{
				// A time already on the grid becomes tick zero here, so when another time of the
				// same file does change, this one is passed to SetFileTimeUtc as zero.
				dt = new System.DateTime(0L, System.DateTimeKind.Utc);
				return false;
			}

			if (Rest > Precision / 2)
			{
				Units++;
			}
			dt = new System.DateTime(Units * Precision, System.DateTimeKind.Utc);
			return true;
		}

		private void StartUp()
		{
			string Argument;
			int ArgNum, ArgLen;
			dosftime.CPathArg Arg;

			ArgNum = 0;

			// set default option values

			PathArg = new System.Collections.Generic.List<dosftime.CPathArg>(8);

			OptS = false;
			OptA = false;
			OptX = false;

			// parse arguments

			while((Argument = EVVETIA.Args.GetNext()) != null)
			{
				ArgNum++;

				ArgLen = Argument.Length;
				if (ArgLen <= 0)
				{
					goto Error;
				}

				if (Argument[0] == '/')
				{
					// Options are exactly a slash and one letter: "/" alone gives -1 and "/SX"
					// gives 1, both errors, which also makes Argument[1] a valid index below.
					ArgLen -= 2;
					if (ArgLen != 0)
					{
						goto Error;
					}
					switch (System.Char.ToUpperInvariant(Argument[1]))
					{
					  	case 'S':
							OptS = true;
							break;
					    
					    case 'A':
					    	OptA = true;
					    	break;
					    
					    case 'X':
					    	OptX = true;
					    	break;

					    default:
							goto Error;
					}
					continue;
				}

				Arg = new dosftime.CPathArg();

				if (!Teltavan.File.Parse.SplitPathForDir(Argument, out Arg.PathDir, out Arg.PathMask, true, true))
				{
					goto Error;
				}
				PathArg.Add(Arg);
			}

			PathArg.TrimExcess();
			// At least one path is required; unlike dr there is no default of the current
			// directory.
			if (PathArg.Count >= 1)
			{
				return;
			}
			throw new Teltavan.UserException("Missing arguments.");

		  // Shared target of every goto; Argument still holds the offending argument and ArgNum
		  // its 1-based position.
		  Error:
			throw new Teltavan.UserException("Error in argument #" + ArgNum + " \"" + Argument + "\".");
		}
	}

	/// <summary>
	/// dr command class
	/// </summary>
	public class dr : ICommand
	{
		private class CPathArg
		{
			public string PathDir;
			public string PathMask;
		}

		private System.Collections.Generic.List<dr.CPathArg> PathArg;

		/// <summary>
		/// Composite format used for each entry, with placeholders 0 full path, 1 long name, 2 name
		/// without extension, 3 size or DIR, 4 six attribute letters, 5 date.
		/// </summary>
		private string FormatText;
		/// <summary>
		/// /D lists directories only, /F files only, /S recurses, /I adds the short name after each
		/// entry.
		/// </summary>
		private bool OptD, OptF, OptS, OptI;
		/// <summary>
		/// Bit masks built by ParseAttrib: every bit in AttribOn must be set and every bit in
		/// AttribOff clear for an entry to be listed.
		/// </summary>
		private int AttribOn, AttribOff;
		private string DateFormat;
		/// <summary>
		/// UseZone is set by /Z and TickZone holds its offset from UTC in ticks; without /Z dates
		/// are shown in local time.
		/// </summary>
		private bool UseZone;
		private long TickZone;
		private System.Globalization.CultureInfo CultInfo;
		/// <summary>
		/// Output file from /W, or null to write to the console. OptOCode and OptOPage choose BOM
		/// and encoding, /N suppresses the BOM and /U uses LF line ends.
		/// </summary>
		private string PathDst;
		private Teltavan.File.Txt.BomCode OptOCode;
		private int OptOPage;
		private bool OptN, OptU;

		private System.IO.FileStream fDst;
		private Teltavan.File.Txt.Writer wDst;
		/// <summary>
		/// Points either at Console.Out or at wDst; every line of output goes through it.
		/// </summary>
		private System.IO.TextWriter TxtWriter;

		public int CmdExe()
		{
			StartUp();

			fDst = null;
			wDst = null;
			try
			{
				OpenDstTxtWriter();

				foreach (dr.CPathArg Arg in PathArg)
				{
					ProcDir(Arg.PathDir, Arg.PathMask);
				}

				// Closing inside the try flushes and nulls wDst and fDst, so the finally block
				// only disposes them when an exception skipped this call.
				CloseDstTxtWriter();
			}
			finally
			{
				TxtWriter = null;

				if (wDst != null)
				{
					wDst.Dispose();
				}
				if (fDst != null)
				{
					fDst.Dispose();
				}
			}

			return 0;
		}

		private void ProcDir(string PathDir, string PathMask)
		{
			System.Collections.Generic.List<string> LsDir;
			bool DoSubDir;

			char[] Attrs;

			string SbnPath, LongName, ShortName, NamePart, ExtPart, SizeStr, DateStr;
			System.DateTime NewLocalTime;

			// One letter per attribute, uppercase letter when set and its partner when clear: A/N
			// archive, R/W read-only, H/V hidden, S/O system, C/U compressed, E/D encrypted, the
			// same letters ParseAttrib accepts.
			Attrs = new char[6];

			LsDir = null;
			DoSubDir = OptS && PathMask == "*";
			if (DoSubDir)
			{
				LsDir = new System.Collections.Generic.List<string>(256);
			}

			using (Teltavan.File.FindFile fFind = new Teltavan.File.FindFile(PathDir + PathMask))
			{
				foreach (Teltavan.File.FindData RecFind in fFind)
				{
					SbnPath = PathDir + RecFind.Name;

					LongName = RecFind.Name;
					ShortName = RecFind.ShortFileName;
					Teltavan.Str.SplitFileName(RecFind.Name, out NamePart, out ExtPart);

					// Nine spaces plus DIR make twelve characters, the width the size column gets
					// below through "{0,12}".
					SizeStr = "         DIR";

					Attrs[0] = (RecFind.Attributes & System.IO.FileAttributes.Archive) != 0 ? 'A' : 'N';
					Attrs[1] = (RecFind.Attributes & System.IO.FileAttributes.ReadOnly) != 0 ? 'R' : 'W';
					Attrs[2] = (RecFind.Attributes & System.IO.FileAttributes.Hidden) != 0 ? 'H' : 'V';
					Attrs[3] = (RecFind.Attributes & System.IO.FileAttributes.System) != 0 ? 'S' : 'O';
					Attrs[4] = (RecFind.Attributes & System.IO.FileAttributes.Compressed) != 0 ? 'C' : 'U';
					Attrs[5] = (RecFind.Attributes & System.IO.FileAttributes.Encrypted) != 0 ? 'E' : 'D';

					if (!UseZone)
					{
						// Three cases: no /Z gives local time, /Z0 gives UTC unchanged, any other
						// /Z adds its tick offset to UTC.
						DateStr = RecFind.LastWriteTimeUtc.ToLocalTime().ToString(DateFormat, CultInfo);
					}
					else if (TickZone == 0)
					{
						DateStr = RecFind.LastWriteTimeUtc.ToString(DateFormat, CultInfo);
					}
					else
					{
						NewLocalTime = RecFind.LastWriteTimeUtc.AddTicks(TickZone);
						DateStr = NewLocalTime.ToString(DateFormat, CultInfo);
					}

					// Directories are added to the recursion list before filtering, so /F or an
					// attribute filter hides them from output but not from the walk.
					if ((RecFind.Attributes & System.IO.FileAttributes.Directory) != 0)
					{
						if (DoSubDir)
						{
							LsDir.Add(RecFind.Name);
						}

						if (!OptF && AttribMatch(RecFind.Attributes))
						{
							if (!OptI && !OptD)
							{
								// The trailing backslash marks directories in the plain listing;
								// it is left off with /I or /D.
								SbnPath = SbnPath + @"\";
							}

							// With /I the default format has no line end, so the short name or an
							// empty WriteLine completes the line.
							TxtWriter.Write(FormatText, SbnPath, LongName, NamePart, SizeStr, new string(Attrs), DateStr);
							if (OptI)
							{
								if (!String.IsNullOrEmpty(ShortName))
								{
									TxtWriter.WriteLine("  " + ShortName);
								}
								else
								{
									TxtWriter.WriteLine();
								}
							}
						}
					}
					else if (!OptD && AttribMatch(RecFind.Attributes))
					{
						SizeStr = String.Format("{0,12}", RecFind.Length);

						TxtWriter.Write(FormatText, SbnPath, LongName, NamePart, SizeStr, new string(Attrs), DateStr);
						if (OptI)
						{
							if (!String.IsNullOrEmpty(ShortName))
							{
								TxtWriter.WriteLine("  " + ShortName);
							}
							else
							{
								TxtWriter.WriteLine();
							}
						}
					}
				}
			}

			if (OptS)
			{
				if (LsDir == null)
				{
					LsDir = Teltavan.File.FindFile.QuickDirs(PathDir, true);
				}
				LsDir.TrimExcess();

				foreach (string Dir in LsDir)
				{
					ProcDir(PathDir + Dir + @"\", PathMask);
				}
			}
		}

		/// <summary>
		/// Example: AttribOn Hidden (2) and AttribOff ReadOnly (1) with entry attributes
		/// Hidden|Archive (0x22): tmp &amp; 2 is 2 and ~tmp &amp; 1 is 1, so the entry matches.
		/// With both masks zero every entry matches.
		/// </summary>
		private bool AttribMatch(System.IO.FileAttributes Attributes)
		{
			int tmp = (int)Attributes;

			return ((tmp & AttribOn) == AttribOn && (~tmp & AttribOff) == AttribOff);
		}

		/// <summary>
		/// Order matters for a file: the BOM is written before the encoding is set and StartWrite
		/// is called, and only then is the Writer wrapped around it.
		/// </summary>
		private void OpenDstTxtWriter()
		{

			if (PathDst == null)
			{
				TxtWriter = System.Console.Out;
			}
			else
			{
				fDst = Teltavan.File.Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None);

				Teltavan.File.Txt tfDst = new Teltavan.File.Txt(fDst);

				if (OptU)
				{
					tfDst.NewLine = "\n";
				}

				if (!OptN)
				{
					// write BOM

					tfDst.BomWrite(OptOCode);
				}
				tfDst.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(OptOCode, OptOPage));

				tfDst.StartWrite();

				wDst = new Teltavan.File.Txt.Writer(tfDst);

				TxtWriter = wDst;
			}
		}

		/// <summary>
		/// Switches TxtWriter back to the console first, then flushes and closes writer and stream
		/// and nulls them so CmdExe's finally block does not dispose them again.
		/// </summary>
		private void CloseDstTxtWriter()
		{
			if (PathDst != null)
			{
				TxtWriter = System.Console.Out;

				if (wDst == null) { throw new Teltavan.InternalException(); }

				wDst.Flush();
				wDst.Dispose();
				wDst = null;

				if (fDst == null) { throw new Teltavan.InternalException(); }

				fDst.Close();
				fDst.Dispose();
				fDst = null;
			}
		}

		private void StartUp()
		{
			string Argument;
			int ArgNum, ArgLen;
			dr.CPathArg Arg;
			char ArgChr;
			string ArgBuff;
			double ArgValDbl;

			ArgNum = 0;
			string Separator = null;

			// set default option values

			PathArg = new System.Collections.Generic.List<dr.CPathArg>(8);

			FormatText = null;
			OptD = false;
			OptF = false;
			OptS = false;
			OptI = false;
			AttribOn = 0;
			AttribOff = 0;
			DateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss'.'fffffff";
			UseZone = false;

			OptOCode = Teltavan.File.Txt.BomCode.None;
			OptOPage = Teltavan.File.Ext.SystemANSICodePage;
			OptN = false;
			OptU = false;

			// parse arguments

			while ((Argument = EVVETIA.Args.GetNext()) != null)
			{
				ArgNum++;

				ArgLen = Argument.Length;
				if (ArgLen <= 0)
				{
					goto Error;
				}

				if (Argument[0] == '/')
				{
					// After subtracting the slash and letter, ArgLen below zero means a bare
					// slash, zero means a flag letter, and more means a letter followed by a
					// value.
					ArgLen -= 2;
					if (ArgLen < 0)
					{
						goto Error;
					}
					if (ArgLen == 0)
					{
						switch (System.Char.ToUpperInvariant(Argument[1]))
						{
							// These letters are rejected as single-letter flags; T followed by a
							// value is still accepted below as the format text.
							case 'E':
							case 'G':
							case 'H':
							case 'T':
								// retired options

								goto Error;

							case 'D':
								OptD = true;
								break;

							case 'F':
								OptF = true;
								break;

							case 'S':
								OptS = true;
								break;

							case 'I':
								OptI = true;
								break;

							case 'C':
								// /C alone selects "." and /C followed by text uses that text; the
								// value reaches Format.CreateCulture after parsing ends.
								Separator = ".";
								break;

							case 'N':
								OptN = true;
								break;

							case 'U':
								OptU = true;
								break;

							default:
								goto Error;
						}
						continue;
					}

					ArgChr = System.Char.ToUpperInvariant(Argument[1]);
					switch (ArgChr)
					{
						case 'A':
							if (!ParseAttrib(Argument.Substring(2)))
							{
								goto Error;
							}
							break;

						case 'B': goto Error;

						case 'C':
							Separator = Argument.Substring(2);
							break;

						case 'T':
							ArgBuff = Teltavan.Str.StringUnescapeNumberSign(Argument.Substring(2));
							FormatText = ParseText(ArgBuff);
							break;

						case 'O':
							if (!Format.ParseBomCode(Argument.Substring(2), out OptOCode, out OptOPage))
							{
								goto Error;
							}
							break;

						case 'R':
							ArgBuff = Teltavan.Str.StringUnescapeNumberSign(Argument.Substring(2));
							// Three preset date formats by name; any other text is used directly
							// as a .NET date format string.
							switch (ArgBuff)
							{
								case "C0":
									DateFormat = "yyyyMMddHHmmss";
									break;

								case "L0":
									DateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss";
									break;

								case "H0":
									DateFormat = "yyyy'-'MM'-'dd HH':'mm':'ss'.'fffffff";
									break;

								default:
									DateFormat = ArgBuff;
									break;
							}
							break;

						case 'S': goto Error;

						case 'Z':
							if (
								!System.Double.TryParse(
									Argument.Substring(2),
									System.Globalization.NumberStyles.Float,
									System.Globalization.CultureInfo.InvariantCulture,
									out ArgValDbl
								)
								|| System.Double.IsNaN(ArgValDbl)
								|| System.Double.IsInfinity(ArgValDbl)
								|| ArgValDbl < -14.0
								|| ArgValDbl > +14.0
							)
							{
								goto Error;
							}

							// Hours from -14 to +14, fractions allowed, rounded to whole seconds.
							// Example: 5.5 gives 19800 seconds, 198000000000 ticks.
							TickZone = Convert.ToInt64(Math.Round(ArgValDbl * 3600.0)) * TimeSpan.TicksPerSecond;
							UseZone = true;
							break;

						case 'W':
							ArgBuff = Argument.Substring(2);
							// A value of CON, in any case, leaves PathDst null so output stays on
							// the console.
							if (ArgBuff.ToUpperInvariant() != "CON")
							{
								PathDst = ArgBuff;
								if (!Teltavan.File.Parse.CheckPathForName(ref PathDst, true, true))
								{
									goto Error;
								}
							}
							break;

						default: goto Error;
					}
					continue;
				}

				Arg = new dr.CPathArg();

				if (!Teltavan.File.Parse.SplitPathForDir(Argument, out Arg.PathDir, out Arg.PathMask, true, true))
				{
					goto Error;
				}
				PathArg.Add(Arg);
			}

			// finally operations

			CultInfo = Format.CreateCulture(Separator);

			// Default formats: with /I the path is padded to 56 columns and followed by size,
			// attributes and date, with no line end because ProcDir writes it.
			if (FormatText == null)
			{
				if (OptI)
				{
					FormatText = "{0,-56}  {3}  {4}  {5}";
				}
				else
				{
					FormatText = "{0}\r\n";
				}
			}

			// With no path given, the current directory with mask "*" is listed.
			if (PathArg.Count <= 0)
			{
				Arg = new dr.CPathArg();

				Arg.PathDir = String.Empty;
				Arg.PathMask = "*";

				PathArg.Add(Arg);
			}
			PathArg.TrimExcess();
			return;

		  Error:
			throw new Teltavan.UserException("Error in argument #" + ArgNum + " \"" + Argument + "\".");
		}

		/// <summary>
		/// Turns /T text into a composite format: $p, $q, $f, $n, $s, $a and $d become placeholders
		/// and $! a CR LF. Braces are doubled so Write shows them literally, and an unknown $x
		/// yields just x. Example: "$q $s$!" gives "\"{0}\" {3}" followed by CR LF.
		/// </summary>
		private string ParseText(string Text)
		{
			System.Text.StringBuilder sbDst = new System.Text.StringBuilder(1024);
			int Last = Text.Length;
			char tmpchr;
			int idx = 0;

			while (idx < Last)
			{
				tmpchr = Text[idx++];
				// A final lone "$" fails idx < Last and is copied as a plain character by the last
				// branch.
				if (tmpchr == '$' && idx < Last)
				{
					// \ escapes removed before parse command and filename
					// $$ is not a valid name character, but a "$" name prefix

					tmpchr = Text[idx++];
					if (tmpchr == 'p')
					{
						sbDst.Append("{0}");							// Path + Name
					}
					else if (tmpchr == 'q')
					{
						sbDst.Append("\"{0}\"");						// "Path + Name"
					}
					else if (tmpchr == 'f')
					{
						sbDst.Append("{1}");							// Name (file)
					}
					else if (tmpchr == 'n')
					{
						sbDst.Append("{2}");
					}
					else if (tmpchr == 's')
					{
						sbDst.Append("{3}");							// Size in bytes
					}
					else if (tmpchr == 'a')
					{
						sbDst.Append("{4}");							// Attribute
					}
					else if (tmpchr == 'd')
					{
						sbDst.Append("{5}");							// Date [and Time]
					}
					else if (tmpchr == '!')
					{
						sbDst.Append("\x0D\x0A");						// CR,LF
					}
					else if (tmpchr == '{')
					{
						sbDst.Append("${{");							// "${": in "{{" mode in string format
					}
					else if (tmpchr == '}')
					{
						sbDst.Append("$}}");							// "$}": in "}}" mode in string format
					}
					else
					{
						sbDst.Append(tmpchr);
					}
				}
				else if (tmpchr == '{')
				{
					sbDst.Append("{{");									// standard string formatting terminal string
				}
				else if (tmpchr == '}')
				{
					sbDst.Append("}}");									// standard string formatting terminal string
				}
				else
				{
					sbDst.Append(tmpchr);
				}
			}

			return (sbDst.ToString());
		}

		/// <summary>
		/// Adds to the masks and never clears them, so several /A options combine. An empty string
		/// returns true with nothing changed, and any unknown letter returns false.
		/// </summary>
		private bool ParseAttrib(string Attrib)
		{
			int Last = Attrib.Length;
			char tmpchr;

			for (int idx = 0; idx < Last; idx++)
			{
				tmpchr = Char.ToUpperInvariant(Attrib[idx]);

				switch(tmpchr)
				{
					case 'A':
						AttribOn |= (int)System.IO.FileAttributes.Archive;
						break;

					case 'R':
						AttribOn |= (int)System.IO.FileAttributes.ReadOnly;
						break;

					case 'H':
						AttribOn |= (int)System.IO.FileAttributes.Hidden;
						break;

					case 'S':
						AttribOn |= (int)System.IO.FileAttributes.System;
						break;

					case 'C':
						AttribOn |= (int)System.IO.FileAttributes.Compressed;
						break;

					case 'E':
						AttribOn |= (int)System.IO.FileAttributes.Encrypted;
						break;

					case 'N':
						AttribOff |= (int)System.IO.FileAttributes.Archive;
						break;

					case 'W':
						AttribOff |= (int)System.IO.FileAttributes.ReadOnly;
						break;

					case 'V':
						AttribOff |= (int)System.IO.FileAttributes.Hidden;
						break;

					case 'O':
						AttribOff |= (int)System.IO.FileAttributes.System;
						break;

					case 'U':
						AttribOff |= (int)System.IO.FileAttributes.Compressed;
						break;

					case 'D':
						AttribOff |= (int)System.IO.FileAttributes.Encrypted;
						break;

					default:
						return false;
				}
			}

			return true;
		}
	}

	/// <summary>
	/// files command class
	/// </summary>
	public class files : ICommand
	{
		/// <summary>
		/// Directory to check, with a trailing separator since "*" and the file name are appended
		/// directly.
		/// </summary>
		private string PathArg;

		/// <summary>
		/// Name of the description file, "Files.txt" unless a second argument gives another.
		/// </summary>
		private string FileTxt;

		public int CmdExe()
		{
			StartUp();

			Run();

			return 0;
		}

		/// <summary>
		/// A directory entry name and how many description lines named it; ordinal compare keeps
		/// the list order consistent with BinarySearch.
		/// </summary>
		private class NameData : System.IComparable<files.NameData>
		{
			public string Name;
			public int Used;

			public NameData(string MakeName)
			{
				this.Name = MakeName;
				this.Used = 0;
			}

			public int CompareTo(files.NameData Other)
			{
				return String.CompareOrdinal(this.Name, Other.Name);
			}

			public static int Search(System.Collections.Generic.List<files.NameData> RecList, string Find)
			{
				files.NameData RecFind = new files.NameData(Find);

				return RecList.BinarySearch(RecFind);
			}
		}


		/// <summary>
		/// Collects every entry that is not hidden, not system and not the description file itself
		/// (case-insensitive), sorted by ordinal name.
		/// </summary>
		private System.Collections.Generic.List<files.NameData> GetNameData()
		{
			System.Collections.Generic.List<files.NameData> RecList;

			int Idx;
			string UpperName;
			files.NameData RecItem;

			RecList = new System.Collections.Generic.List<files.NameData>(256);

			// protect file

			UpperName = FileTxt.ToUpperInvariant();

			using (Teltavan.File.FindFile fFind = new Teltavan.File.FindFile(PathArg + "*"))
			{
				foreach (Teltavan.File.FindData RecFind in fFind)
				{
					if ((RecFind.Attributes & System.IO.FileAttributes.Hidden) != 0 ||
						(RecFind.Attributes & System.IO.FileAttributes.System) != 0 ||
						RecFind.Name.ToUpperInvariant() == UpperName
						)
					{
						continue;
					}

					// Whitespace and control characters become '_', so names with spaces match a
					// description line whose name part the read stops before.
					RecItem = new files.NameData(
						Teltavan.Str.StringReplaceCharType(RecFind.Name, Teltavan.Chr.IsWhiteOrCtrl, '_')
					);

					// file duplication
					//
					// files with duplicate names should be really rare as 16 bit
					// machine could not handle them at all, e.g. led,crt,cur,...

					Idx = RecList.BinarySearch(RecItem);
					// BinarySearch returns the bitwise complement of the insertion point when the
					// name is absent; inserting there keeps the list sorted, and an equal name is
					// inserted next to its twin.
					RecList.Insert(Idx < 0 ? ~Idx : Idx, RecItem);
				}
			}

			RecList.TrimExcess();

			return RecList;
		}

		private void Run()
		{
			System.Collections.Generic.List<files.NameData> RecList = GetNameData();

			using (System.IO.FileStream fTmp = Teltavan.File.Ext.Open(PathArg + FileTxt, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
			{
				// The file is opened before the read, so an absent description file is created
				// empty here.
				Teltavan.File.Ext.LimitFileSizeInt(fTmp.Length);

				Teltavan.File.Txt tfTmp = new Teltavan.File.Txt(fTmp);

				// set correct BOM reading parameter set

				Teltavan.File.Txt.BomCode EnCode = (fTmp.Length == 0) ? Teltavan.File.Txt.BomCode.UTF8 : tfTmp.BomRead();

				// short or long WS delegate for BOM reading text file

				Teltavan.Chr.IsCharTypeDelegate IsWs;

				if (EnCode == Teltavan.File.Txt.BomCode.None)
				{
					IsWs = Teltavan.Chr.IsAnsiWhiteOrCtrlExST;
				}
				else
				{
					IsWs = Teltavan.Chr.IsWhiteOrCtrlExST;
				}

				tfTmp.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(EnCode, Teltavan.File.Ext.SystemANSICodePage));

				tfTmp.StartRead();

				string Buff;
				int Idx;

				while ((Buff = tfTmp.ReadLine(IsWs)) != null)
				{
					
					// Only the part before the position WCFirstPos returns is looked up, and only
					// when that position is above zero.
					Idx = Teltavan.Str.WCFirstPos(Buff);
					if (Idx > 0)
					{
						Buff = Buff.Substring(0, Idx);

						// With duplicate names in the list BinarySearch finds only one of them, so
						// only that record's count rises.
						Idx = files.NameData.Search(RecList, Buff);
						if (Idx >= 0)
						{
							RecList[Idx].Used++;
						}
					}
				}

				// report missing and/or duplicated file/directory names

				bool WriteEmptyLine = true;
				
				foreach (files.NameData Record in RecList)
				{
					// Entries never named are printed and appended with a placeholder description;
					// entries named on two or more lines are only printed.
					if (Record.Used <= 0)
					{
						Console.WriteLine("Missing: " + Record.Name);

						// Writing starts once, before the first missing name, and adds an empty
						// line to separate the new lines from the existing text.
						if (WriteEmptyLine)
						{
							WriteEmptyLine = false;
							tfTmp.StartWrite();

							tfTmp.WriteLine();
						}

						tfTmp.WriteLine(Record.Name.PadRight(32) + " (description missing)");
					}
					else if (Record.Used >= 2)
					{
						Console.WriteLine("Duplicate: " + Record.Name);
					}
				}

				tfTmp.Flush();
			}
		}

		private void StartUp()
		{
			string Argument;
			int ArgNum, ArgLen, ArgCnt;

			ArgNum = 0;
			ArgCnt = 0;

			// set default option values

			FileTxt = "Files.txt";

			// parse arguments

			while ((Argument = EVVETIA.Args.GetNext()) != null)
			{
				ArgNum++;

				ArgLen = Argument.Length;
				// files takes no options; any argument starting with a slash is an error.
				if (ArgLen <= 0 || Argument[0] == '/')
				{
					goto Error;
				}

				// First argument is the directory, second the description file name; a third is an
				// error.
				if (ArgCnt == 0)
				{
					PathArg = Argument;
					if (!Teltavan.File.Parse.CheckPathForNoName(ref PathArg, true, true))
					{
						goto Error;
					}
				}
				else if (ArgCnt == 1)
				{
					FileTxt = Argument;
					if (!Teltavan.File.Parse.CheckFileNameOnly(ref FileTxt))
					{
						goto Error;
					}
				}
				else
				{
					goto Error;
				}

				ArgCnt++;
			}

			// finally operations

			if (ArgCnt >= 1)
			{
				return;
			}
			throw new Teltavan.UserException("Missing arguments.");

		  Error:
			throw new Teltavan.UserException("Error in argument #" + ArgNum + " \"" + Argument + "\".");
		}
	}

	/// <summary>
	/// frm command class
	/// </summary>
	public class frm : ICommand
	{
		/// <summary>
		/// Subcommands: C creates an FRM file in the newer format, O creates one in the older
		/// format, V views and E extracts.
		/// </summary>
		private enum CmdEnum
		{
			C,
			V,
			E,
			O
		}

		/// <summary>
		/// Output or input FRM path plus the three header values parsed from the command line.
		/// </summary>
		private class FrmFile
		{
			public string frm;
			public uint cid, pid, rel;
		}

		/// <summary>
		/// One input file for C or O, with the method and file id stored in its block header.
		/// </summary>
		private class FilFile
		{
			public string file;
			public uint mthd, fid;
		}

		private frm.CmdEnum ArgCmd;
		private frm.FrmFile ArgFrmFile;
		private System.Collections.Generic.List<frm.FilFile> ArgFilFileList;
		public string ArgPathDst;

		private System.IO.FileStream fsFrm;

		public int CmdExe()
		{
			StartUp();

			fsFrm = null;
			try
			{
				switch (ArgCmd)
				{
					case frm.CmdEnum.C:
						this.CommandCreate(false);
						break;

					case frm.CmdEnum.O:
						this.CommandCreate(true);
						break;

					case frm.CmdEnum.V:
						this.CommandViewExtract(true);
						break;

					case frm.CmdEnum.E:
						this.CommandViewExtract(false);
						break;

					default:
						throw new Teltavan.InternalException();
				}
			}
			finally
			{
				if (fsFrm != null)
				{
					fsFrm.Dispose();
				}
			}

			return 0;
		}

		/// <summary>
		/// The header is written once so the blocks follow it, then rewritten at position 0 after
		/// FrmCount has been raised once per block written.
		/// </summary>
		private void CommandCreate(bool Old)
		{
			fsFrm = Teltavan.File.Ext.Open(this.ArgFrmFile.frm, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);

			// create FRM file

			Teltavan.File.Frm.IFrmN Frm;
			
			if (Old)
			{
				Frm = new Teltavan.File.Frm0();
			}
			else
			{
				Frm = new Teltavan.File.Frm1();
			}

			Frm.Head.FrmVers = 0;
			Frm.Head.FrmCompId = this.ArgFrmFile.cid;
			Frm.Head.FrmProdId = this.ArgFrmFile.pid;
			Frm.Head.FrmRelease = this.ArgFrmFile.rel;

			Frm.Head.WriteToFile(this.fsFrm);

			System.IO.FileStream fsFil;

			foreach (frm.FilFile Fil in this.ArgFilFileList)
			{
				fsFil = Teltavan.File.Ext.Open(Fil.file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
				try
				{
					Frm.File.FrmMethod = Fil.mthd;
					Frm.File.FrmFileId = Fil.fid;
					
					Frm.WriteBlock(this.fsFrm, fsFil);

					Frm.Head.FrmCount++;
				}
				finally
				{
					if (fsFil != null)
					{
						fsFil.Dispose();
					}
				}
			}

			this.fsFrm.Position = 0;
			Frm.Head.WriteToFile(this.fsFrm);
		}

		/// <summary>
		/// Frm0.DetectFile decides which format to read with, and any read failure in the overload
		/// below ends as a UserException.
		/// </summary>
		private void CommandViewExtract(bool View)
		{
			this.fsFrm = Teltavan.File.Ext.Open(this.ArgFrmFile.frm, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
			if (View)
			{
				System.Console.WriteLine("    FRM: " + this.ArgFrmFile.frm + " (" + Teltavan.File.Ext.SizeToString(this.fsFrm.Length) + ")");
			}

			Teltavan.File.Ext.LimitFileSizeInt(this.fsFrm.Length);

			if (!this.CommandViewExtract(View, Teltavan.File.Frm0.DetectFile(this.fsFrm)))
			{
				throw new Teltavan.UserException("Invalid or broken FRM file \"" + this.ArgFrmFile.frm + "\".");
			}
		}

		private bool CommandViewExtract(bool View, bool Old)
		{
			int Count;
			string FidStr;

			Teltavan.File.Frm.IFrmN Frm;

			if (Old)
			{
				Frm = new Teltavan.File.Frm0();
			}
			else
			{
				Frm = new Teltavan.File.Frm1();
			}

			if (!Frm.Head.ReadFromFile(this.fsFrm))
			{
				return false;
			}

			Count = Frm.Head.FrmCount;
			if (View)
			{
				// The older format's view shows only the product id and count, without company id
				// and release.
				if (!Old)
				{
					System.Console.WriteLine(" CompId: 0x" + Frm.Head.FrmCompId.ToString("X8"));
				}
				System.Console.WriteLine(" ProdId: 0x" + Frm.Head.FrmProdId.ToString("X8"));
				if (!Old)
				{
					System.Console.WriteLine("Release: 0x" + Frm.Head.FrmRelease.ToString("X8"));
				}
				System.Console.WriteLine("  Count: " + Count.ToString());
			}

			System.IO.FileStream fsFil;

			for (int Idx = 0; Idx < Count; Idx++)
			{
				if (View)
				{
					System.Console.WriteLine("");
					System.Console.WriteLine("   File: #" + (Idx + 1).ToString());
				}

				if (!Frm.File.ReadFromFile(this.fsFrm))
				{
					return false;
				}

				FidStr = Frm.File.FrmFileId.ToString("X8");
				if (View)
				{
					System.Console.WriteLine(" Method: 0x" + Frm.File.FrmMethod.ToString("X8"));
					System.Console.WriteLine(" FileId: 0x" + FidStr);
					System.Console.WriteLine("  Bytes: 0x" + Frm.File.FrmBytes.ToString("X8") + " (" + Teltavan.File.Ext.SizeToString(Frm.File.FrmBytes) + ")");
				}

				// A null result means a broken block and makes the whole view or extract fail.
				byte[] FilBytes = Frm.ReadData(this.fsFrm);
				if (FilBytes == null)
				{
					return false;
				}

				if (!View)
				{
					// Each block is written to the destination directory as its file id in eight
					// hex digits plus ".FIL", so ParseFil rejects duplicate ids at creation.
					FidStr = this.ArgPathDst + FidStr + ".FIL";
					System.Console.WriteLine(FidStr);

					fsFil = Teltavan.File.Ext.Open(FidStr, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
					try
					{
						fsFil.Write(FilBytes, 0, FilBytes.Length);
					}
					finally
					{
						if (fsFil != null)
						{
							fsFil.Dispose();
						}
					}
				}
			}

			return true;
		}

		private void StartUp()
		{
			// initialize globals

			this.ArgFrmFile = new frm.FrmFile();
			this.ArgFilFileList = new System.Collections.Generic.List<frm.FilFile>(16);
			this.ArgPathDst = String.Empty;

			string Argument;
			int ArgNum, ArgLen, ArgCnt;

			ArgNum = 0;
			ArgCnt = 0;
			// Arguments are positional with no options: subcommand, FRM spec, then input file
			// specs for C and O or one destination directory for E.
			while ((Argument = EVVETIA.Args.GetNext()) != null)
			{
				ArgNum++;

				ArgLen = Argument.Length;
				if (ArgLen <= 0 || Argument[0] == '/')
				{
					goto Error;
				}

				if (ArgCnt == 0)
				{
					if (!this.ParseCmd(Argument))
					{
						goto Error;
					}
				}
				else if (ArgCnt == 1)
				{
					switch (ArgCmd)
					{
						case frm.CmdEnum.C:
						case frm.CmdEnum.O:
							if (!this.ParseFrm(Argument))
							{
								goto Error;
							}
							break;

						case frm.CmdEnum.V:
						case frm.CmdEnum.E:
							this.ArgFrmFile.frm = Argument;
							if (!Teltavan.File.Parse.CheckPathForName(ref this.ArgFrmFile.frm, true, true))
							{
								goto Error;
							}
							break;

						default:
							throw new Teltavan.InternalException();
					}
				}
				else
				{
					switch (ArgCmd)
					{
						case frm.CmdEnum.C:
						case frm.CmdEnum.O:
							if (!this.ParseFil(Argument))
							{
								goto Error;
							}
							break;

						case frm.CmdEnum.E:
							if (ArgCnt != 2)
							{
								goto Error;
							}
							this.ArgPathDst = Argument;
							if (!Teltavan.File.Parse.CheckPathForNoName(ref this.ArgPathDst, true, true))
							{
								goto Error;
							}
							break;

						default:
							throw new Teltavan.InternalException();

						case frm.CmdEnum.V:
							goto Error;
					}
				}

				ArgCnt++;
			}

			// C and O need an FRM spec and at least one input file; V needs exactly the FRM path,
			// and E the path with an optional destination.
			if (ArgCnt < 2 || (ArgCnt < 3 && ArgCmd != frm.CmdEnum.V && ArgCmd != frm.CmdEnum.E))
			{
				throw new Teltavan.UserException("Missing arguments.");
			}
			return;

		  Error:
			throw new Teltavan.UserException("Error in argument #" + ArgNum + " \"" + Argument + "\".");
		}

		public bool ParseCmd(string Argument)
		{
			switch (Argument.ToUpperInvariant())
			{
				case "C":
					ArgCmd = frm.CmdEnum.C;
					break;

				case "V":
					ArgCmd = frm.CmdEnum.V;
					break;

				case "E":
					ArgCmd = frm.CmdEnum.E;
					break;

				case "O":
					ArgCmd = frm.CmdEnum.O;
					break;

				default:
					return false;
			}

			return true;
		}

		/// <summary>
		/// Expects "path,cid,pid,rel" with exactly four comma-separated parts; each number is
		/// parsed by Format.UInt32TryParseArgOptHex.
		/// </summary>
		private bool ParseFrm(string Argument)
		{
			string[] sTrm;
			char[] s;

			s = new char[1] { ',' };
			sTrm = Argument.Split(s);

			if (sTrm.Length != 4)
			{
				return false;
			}

			this.ArgFrmFile.frm = sTrm[0];
			if (!Teltavan.File.Parse.CheckPathForName(ref this.ArgFrmFile.frm, true, true))
			{
				return false;
			}
			if (!Format.UInt32TryParseArgOptHex(sTrm[1], out this.ArgFrmFile.cid))
			{
				return false;
			}
			if (!Format.UInt32TryParseArgOptHex(sTrm[2], out this.ArgFrmFile.pid))
			{
				return false;
			}
			if (!Format.UInt32TryParseArgOptHex(sTrm[3], out this.ArgFrmFile.rel))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Expects "file,method,fid" with exactly three parts. A file id already used by an earlier
		/// argument throws at once instead of returning false.
		/// </summary>
		private bool ParseFil(string Argument)
		{
			string[] sTrm;
			char[] s;
			frm.FilFile Fil;

			s = new char[1] { ',' };
			sTrm = Argument.Split(s);

			if (sTrm.Length != 3)
			{
				return false;
			}

			Fil = new frm.FilFile();
			Fil.file = sTrm[0];
			if (!Teltavan.File.Parse.CheckPathForName(ref Fil.file, true, true))
			{
				return false;
			}
			if (!Format.UInt32TryParseArgOptHex(sTrm[1], out Fil.mthd))
			{
				return false;
			}
			if (!Format.UInt32TryParseArgOptHex(sTrm[2], out Fil.fid))
			{
				return false;
			}

			foreach (frm.FilFile Rec in ArgFilFileList)
			{
				if (Rec.fid == Fil.fid)
				{
					throw new Teltavan.UserException("Duplicate file identifications (fid) used.");
				}
			}

			this.ArgFilFileList.Add(Fil);

			return true;
		}
	}
}
