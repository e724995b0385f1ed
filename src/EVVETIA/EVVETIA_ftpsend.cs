/*
 * Uploads the files of a local directory tree to an FTP server, optionally moving them, and logs
 * every step with a timestamp. CmdExe drives the run: StartUp parses the command line, the log is
 * opened, ReadFtpFile reads the host, login, remote root and ASCII extensions, and then ProcDirs
 * walks the tree depth first. The FTP connection is opened lazily by the first file to send, so an
 * empty tree never connects. A non-null Ftp afterwards is what tells CmdExe to delete the busy
 * file and quit. Output writes every message to the console and, once it is open, to the log.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using Teltavan;
using Teltavan.File;
using Teltavan.File.Hex;

namespace EVVETIA {
	public class ftpsend : ICommand {

		/// <summary>The path to the FTP options file.</summary>
		private string ArgFtpFile;

		/// <summary>The source root path to search.</summary>
		private string ArgPathSrc;
		/// <summary>The length of the source root path.</summary>
		private int ArgPathSrcLen;
		/// <summary>The target root path for transmission.</summary>
		private string ArgPathDst;

		/// <summary>A list of uppercase substrings for exception searching.</summary>
		private List<string> ExceptList;

		/// <summary>Option: Write all files to a single directory.</summary>
		private Boolean OptF;
		/// <summary>The /F option file pattern matching list.</summary>
		private List<string> MaskArg;

		/// <summary>Option: Move the files to FTP and remove them from the source root.</summary>
		private bool OptM;

		/// <summary>Option: Keep another file on the server "busy" for duration of FTP.</summary>
		private bool OptB;

		/// <summary>Option: Append to FTP log file</summary>
		private bool OptA;

		/// <summary>Option: write FTP verbose commands to the console.</summary>
		private bool OptV;
		/// <summary>Value: Path of the file to keep the FTP server busy.</summary>
		private string ArgPathBusy;
		/// <summary>Value: File name to keep the FTP server busy.</summary>
		private string ArgFileBusy;

		/// <summary>Value: Path of the log file.</summary>
		private string PathLog;
		/// <summary>Value: BOM encoding of the log file when creating.</summary>
		private Txt.BomCode CodeLog;
		/// <summary>Value: Encoding code page when CodeLog = BomCode.None.</summary>
		private int CodePageLog;

		/// <summary>Option: Use the /Z time zone in all date/time log outputs.</summary>
		private Boolean UseZone;
		/// <summary>Value: The ticks of the /Z time zone.</summary>
		private long TickZone;

		/// <summary>FTP Value: The host name or IP address.</summary>
		private string HostAddress;
		/// <summary>FTP Value: The port number of the host service.</summary>
		private int HostPortNumber;
		/// <summary>FTP Value: Username to log into the FTP host.</summary>
		private string LoginUsername;
		/// <summary>FTP Value: Password to log into the FTP host.</summary>
		private string LoginPassword;
		/// <summary>FTP Value: File extensions to transmit in ASCII (lowercase file extensions include the '.').</summary>
		private System.Collections.Generic.List<string> AsciiExtensions;

		/// <summary>The opened log file stream.</summary>
		private FileStream fsLog;
		/// <summary>The opened log file Txt.</summary>
		private Txt tsLog;

		/// <summary>A logged FTP communication object.</summary>
		/// <remarks>All members of this object that use sockets must be called within a try-catch context.</remarks>
		private FtpClient Ftp;

		/// <summary>
		/// Returns 0 on success and 1 after any exception. The catch block writes the error through
		/// Output before finally disposes the log, so the error also reaches the log file.
		/// </summary>
		public int CmdExe() {

			StartUp();

			fsLog = null;
			tsLog = null;
			Ftp = null;
			try {

				if (PathLog != null) InitLogFile();
				// Must exist before ReadFtpFile, which appends the extension lines of the
				// configuration file to it.
				AsciiExtensions = new System.Collections.Generic.List<string>(32);
				ReadFtpFile();

				Output("FTP send from \"" + (ArgPathSrcLen == 0 ? "." : ArgPathSrc) + "\" to \"" + ArgPathDst + "\" at \"" + HostAddress + "," + HostPortNumber + "\".");
				ProcDirs(ArgPathSrc, ArgPathDst);
				if (Ftp == null) {
					Output("No files to send.");
				} else {
					// InitFtp uploaded the busy file to the destination root, so the working
					// directory is switched back there before deleting it.
					if (OptB) {
						Output("Delete: " + ArgFileBusy);
						Ftp.ChangeWorkingDirectory(Str.RemoveEndDirSepChar(ArgPathDst));
						Ftp.DeleteFile(ArgFileBusy);
					}
					Ftp.Quit();
					Output("FTP done.");
				}
				// Disposing and nulling tsLog here keeps the finally block from disposing it a
				// second time.
				if (tsLog != null) {
					tsLog.Dispose();
					tsLog = null;
					fsLog.Close();
				}
			} catch(Exception ex) {
				Output("ERROR: " + EVVETIA.ExceptionMessage(ex));
				return 1;
			} finally {
				if (Ftp != null) Ftp.Dispose();
				if (tsLog != null) tsLog.Dispose();
				if (fsLog != null) fsLog.Dispose();
			}
			return 0;
		}

		/// <summary>
		/// A directory's own files are sent before its subdirectories are visited. Under /F,
		/// ProcOneDir returns null, so only the source root is processed.
		/// </summary>
		private void ProcDirs(string PathDirSrc, string PathDirDst) {
			var Dirs = ProcOneDir(PathDirSrc, PathDirDst);
			if (Dirs != null) foreach (var Dir in Dirs) {
				ProcDirs(PathDirSrc + Dir + '\\', PathDirDst + Dir + '\\');
				// With /M, the source directory is removed after its contents were moved. A
				// failure only yields a warning, and the walk continues.
				if (OptM) {
					try {
						Teltavan.File.API.RemoveDir(PathDirSrc + Dir);
					} catch(Exception ex) {
						Output("Warning: " + EVVETIA.ExceptionMessage(ex));
					}
				}
			}
		}

		/// <summary>
		/// Sends the allowed files of one directory in name order and returns the names of its
		/// allowed subdirectories, or null under /F.
		/// </summary>
		private List<string> ProcOneDir(string PathDirSrc, string PathDirDst) {

			Boolean SetupDone = false;
			var Ents = MakeList(PathDirSrc);
			List<string> Dirs = null;
			// Under /F, AllowedEntry rejects every directory, so the null list is never added to.
			if (!OptF) Dirs = new List<string>(Ents.Count);

			foreach (var Ent in Ents) {
				if (Ent.IsDirectory) {
					Dirs.Add(Ent.FileName);
					continue;
				}
				// Connecting and changing the remote directory wait until the first file is found,
				// so directories with no files to send cause no FTP traffic.
				if (!SetupDone) {
					SetupDone = true;
					if (Ftp == null) InitFtp();
					Ftp.ChangeWorkingDirectory(Str.RemoveEndDirSepChar(PathDirDst));
				}
				// The logged path is relative to the source root: root "C:\data\" and file
				// "C:\data\sub\a.txt" give "sub\a.txt".
				Output((OptM ? "Move: " : "Copy: ") + Ent.FullPath.Substring(ArgPathSrcLen));
				Ftp.SetBinaryMode(!IsAsciiExtension(Ent.FileName));
				Ftp.TransmitFile(Ent.FullPath, Ent.FileName);
				// The source file is deleted only after TransmitFile returned without throwing. A
				// failed delete is a warning, not an error.
				if (OptM) {
					try {
						Teltavan.File.API.DelFile(Ent.FullPath);
					} catch(Exception ex) {
						Output("Warning: " + EVVETIA.ExceptionMessage(ex));
					}
				}
			}
			if (!OptF) Dirs.TrimExcess();
			return Dirs;
		}

		/// <summary>
		/// Entries are ordered by the uppercased name with ordinal comparison, which makes the
		/// ordering and duplicate detection in MakeList case-insensitive.
		/// </summary>
		private class DirData : IComparable<DirData> {
			public Boolean IsDirectory;
			public string FullPath;
			public string FileName;
			public string NameUpper;
			public DirData(string FullPath, FindData fd) {
				this.FullPath = FullPath;
				IsDirectory = (fd.Attributes & FileAttributes.Directory) != 0;
				FileName = fd.Name;
				NameUpper = fd.Name.ToUpperInvariant();
			}
			/// <summary>
			/// Builds a key-only entry with no path or file name, usable as a search value in
			/// comparisons by name.
			/// </summary>
			public DirData(string SearchName) {
				FullPath = null;
				IsDirectory = false;
				FileName = null;
				NameUpper = SearchName.ToUpperInvariant();
			}
			public int CompareTo(DirData Other) {
				return string.CompareOrdinal(NameUpper, Other.NameUpper);
			}
		}

		/// <summary>
		/// Collects the entries matching any mask in MaskArg into one list, kept sorted by name.
		/// </summary>
		private List<DirData> MakeList(string Path) {
			int i;
			var Ents = new List<DirData>(256);
			foreach (var Mask in MaskArg) {
				using (var ffd = new FindFile(Path + Mask)) {
					foreach (FindData fd in ffd) {
						var FullPath = Path + fd.Name;
						if (AllowedEntry(FullPath, fd.Attributes)) {
							var Ent = new DirData(FullPath, fd);
							// When the name is absent, BinarySearch returns the complement of the
							// insertion index, so ~i keeps the list sorted. A non-negative result
							// means another mask already matched the same name, as "a.txt" would
							// under masks "*.txt" and "a*", and the duplicate is dropped.
							if ((i = Ents.BinarySearch(Ent)) < 0) Ents.Insert(~i, Ent);
						}
					}
				}
			}
			return Ents;
		}

		/// <summary>
		/// The extension is lowercased because AsciiExtensions holds lowercase entries. A name
		/// without an extension is always sent in binary mode.
		/// </summary>
		private Boolean IsAsciiExtension(string FileName) {
			string Path, Ext;
			Str.SplitFileName(FileName, out Path, out Ext);
			return (Ext.Length > 0 && AsciiExtensions.Contains(Ext.ToLowerInvariant()));
		}

		/// <summary>
		/// Rejects hidden and system entries, directories under /F, and any entry whose uppercased
		/// full path contains one of the exception substrings.
		/// </summary>
		private Boolean AllowedEntry(string FullPath, FileAttributes Attrib) {
			if ((Attrib & FileAttributes.Hidden) != 0 || (Attrib & FileAttributes.System) != 0) return false;
			if (OptF && (Attrib & FileAttributes.Directory) != 0) return false;
			int Num = ExceptList.Count;
			if (Num > 0) {
				var Up = FullPath.ToUpperInvariant();
				// The added separator lets an exception such as "\OBJ\" match the directory
				// "C:\SRC\OBJ" itself, while the file "C:\SRC\OBJECT.C" still passes.
				if ((Attrib & FileAttributes.Directory) != 0) Up += '\\';
				for (int i = 0; i < Num; i++) if (Up.IndexOf(ExceptList[i], StringComparison.Ordinal) >= 0) return false;
			}
			return true;
		}

		private void Output(string Message) {
			// Each message gets a "yyyy-MM-dd HH:mm:ss" prefix and a CRLF ending.
			var Date = GetCurrentDateTime() + " " + Message + "\r\n";
			Console.Write(Date);
			if (tsLog != null) tsLog.Write(Date);
		}

		private string GetCurrentDateTime() {
			var dto = DateTimeOffset.Now;
			// /Z0 gives UTC, and any other /Z value is applied as a fixed offset: /Z5.5 is stored
			// as 330 minutes of ticks and gives +05:30. Only the DateTime part is formatted, so
			// the offset itself is not printed.
			if (UseZone) dto = (TickZone == 0 ? dto.ToUniversalTime() : dto.ToOffset(new TimeSpan(TickZone)));
			return dto.DateTime.ToString("yyyy'-'MM'-'dd HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Connects and logs in. With /B, the busy file is uploaded to the destination root before
		/// any other file.
		/// </summary>
		private void InitFtp() {

			Ftp = new FtpClient();
			// Routes the verbose FTP commands through Output so they are timestamped and logged
			// too.
			if (OptV) Ftp.VerboseOutput = Output;
			Ftp.Connect(HostAddress, HostPortNumber);
			Ftp.Login(LoginUsername, LoginPassword);

			if (OptB) {
				Output("Copy: " + ArgFileBusy);
				Ftp.ChangeWorkingDirectory(Str.RemoveEndDirSepChar(ArgPathDst));
				Ftp.SetBinaryMode(!IsAsciiExtension(ArgFileBusy));
				Ftp.TransmitFile(ArgPathBusy, ArgFileBusy);
			}
		}

		private void InitLogFile() {
			// With /A, the existing log is kept and opened with read and write access for the
			// append call. Without /A, the file is recreated and gets the BOM and encoding of
			// CodeLog.
			fsLog = Ext.Open(PathLog, (OptA ? FileMode.OpenOrCreate : FileMode.Create), (OptA ? FileAccess.ReadWrite : FileAccess.Write), FileShare.None);
			Ext.LimitFileSizeInt(fsLog.Length);
			tsLog = new Txt(fsLog);
			if (OptA) {
				tsLog.BomReadWriteEncodingAppend(CodeLog, CodePageLog, CodeLog, true, 0L);
			} else {
				tsLog.BomWrite(CodeLog);
				tsLog.SetEncoding(Txt.BomCreateEncoding(CodeLog, CodePageLog));
				tsLog.StartWrite();
			}
		}

		/// <summary>
		/// Options start with '/' and a letter. Flags take no value, and the other options carry
		/// their value directly after the letter. Positional arguments are the FTP file, the source
		/// directory, the destination directory and then any number of exception substrings.
		/// </summary>
		private void StartUp() {
			int ArgCnt = 0, ArgPosCnt = 0;
			ExceptList = new System.Collections.Generic.List<string>(8);
			OptF = false;
			OptM = false;
			OptB = false;
			OptA = false;
			OptV = false;
			PathLog = null;
			CodeLog = Txt.BomCode.None;
			CodePageLog = 0;
			UseZone = false;
			string Arg;
			while ((Arg = Args.GetNext()) != null) {
				ArgCnt++;
				int ArgLen = Arg.Length;
				if (ArgLen <= 0) goto Error;
				if (Arg[0] == '/') {
					// ArgLen becomes the length of the value after "/X". A lone "/" gives a
					// negative length and ends in Error, as does an unknown letter.
					ArgLen -= 2;
					if (ArgLen >= 0) {
						if (ArgLen == 0) {
							switch (char.ToUpperInvariant(Arg[1])) {
								case 'M': OptM = true; continue;
								case 'A': OptA = true; continue;
								case 'V': OptV = true; continue;
							}
						} else switch (char.ToUpperInvariant(Arg[1])) {
							case 'F':
								// The first /F replaces the default mask list, and each further /F
								// adds a mask.
								if (!OptF) {
									MaskArg = new List<string>(8);
									OptF = true;
								}
								string Name = Arg.Substring(2);
								if (!Parse.CheckFileNameMask(ref Name)) goto Error;
								MaskArg.Add(Name);
								continue;
							case 'B':
								ArgPathBusy = Arg.Substring(2);
								if (!Parse.CheckPathForName(ref ArgPathBusy, true, true)) goto Error;
								ArgFileBusy = Str.GetFileName(ArgPathBusy);
								OptB = true;
								continue;
							case 'L':
								PathLog = Arg.Substring(2);
								if (Parse.CheckPathForName(ref PathLog, true, true)) continue;
								goto Error;
							case 'O':
								if (Format.ParseBomCode(Arg.Substring(2), out CodeLog, out CodePageLog)) continue;
								goto Error;
							case 'Z':
								if (ArgLen > 0) {
									double Zone;
									if (double.TryParse(Arg.Substring(2), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out Zone)) {
										if (!double.IsNaN(Zone) && !double.IsInfinity(Zone) && Zone >= -14.0 && Zone <= +14.0) {
											// Rounding to whole minutes and the ±14 hour range
											// keep the offset valid for DateTimeOffset.ToOffset;
											// /Z-3.75 gives -225 minutes.
											TickZone = Convert.ToInt64(Math.Round(Zone * 60.0)) * TimeSpan.TicksPerMinute;
											UseZone = true;
											continue;
										}
									}
								}
								goto Error;
						}
					}
					goto Error;
				} else switch (ArgPosCnt) {
					case 0:
						ArgFtpFile = Arg;
						if (!Parse.CheckPathForName(ref ArgFtpFile, true, true)) goto Error;
						break;
					case 1:
						ArgPathSrc = Arg;
						if (!Parse.CheckPathForNoName(ref ArgPathSrc, true, true)) goto Error;
						ArgPathSrcLen = ArgPathSrc.Length;
						break;
					case 2:
						ArgPathDst = Arg;
						// "." stands for the remote root itself. Any other destination must be
						// relative, because ReadFtpFile prefixes it with the root from the
						// configuration file.
						if (ArgPathDst == ".") {
							ArgPathDst = string.Empty;
							break;
						}
						if (!Parse.CheckPathForNoName(ref ArgPathDst, false, false)) goto Error;
						if (Parse.IsPathRooted(ArgPathDst)) goto Error;
						break;
					default:
						// Stored uppercase to match the uppercased paths tested in AllowedEntry.
						ExceptList.Add(Arg.ToUpperInvariant());
						break;
				}
				ArgPosCnt++;
			}
			ExceptList.TrimExcess();
			// This is checked after the loop, so two positional arguments give "Missing
			// arguments." rather than a numbered argument error.
			if (ArgPosCnt < 3) throw new UserException("Missing arguments.");
			if (!OptF) {
				// Without /F, every entry is matched by the single mask "*".
				MaskArg = new List<string>(1);
				MaskArg.Add("*");
			}
			return;
		// ArgCnt counts from 1, so the message names the position of the failing argument on the
		// command line.
		Error: throw new UserException("Error in argument #" + ArgCnt + " \"" + Arg + "\".");
		}

		/// <summary>
		/// The lines are read in order: host with an optional ",port", username, password, a rooted
		/// remote root, then optional ASCII extensions, one per line.
		/// </summary>
		private void ReadFtpFile() {
			FileStream fs = null;
			Txt ts = null;
			try {
				fs = Ext.Open(ArgFtpFile, FileMode.Open, FileAccess.Read, FileShare.None);
				Ext.LimitFileSizeMB(fs.Length, 1);
				ts = new Txt(fs);
				Txt.BomCode Bom = ts.BomRead();
				Chr.IsCharTypeDelegate IsWhite;
				// Files with a BOM use one whitespace test and files without one use the ANSI
				// variant. Without a BOM, the system ANSI code page decodes the text.
				if (Bom != Txt.BomCode.None) IsWhite = Chr.IsWhiteOrCtrlExS; else IsWhite = Chr.IsAnsiWhiteOrCtrlExS;
				ts.SetEncoding(Txt.BomCreateEncoding(Bom, Ext.SystemANSICodePage));
				ts.StartRead();

				if (string.IsNullOrEmpty(HostAddress = ts.ReadLine(IsWhite))) throw new UserException("Missing line 1 with host name or address.");
				// Port 21 is the default. "host,2121" gives host "host" and port 2121, and more
				// than one comma is an error.
				HostPortNumber = 21;
				var Addr = HostAddress.Split(',');
				if (Addr.Length == 2) {
					if (!Format.Int32TryParseArgOptHex(Addr[1], out HostPortNumber) || HostPortNumber < 1 || HostPortNumber > 65535) throw new UserException("Illegal port number after host name or address.");
					HostAddress = Addr[0];
				} else if (Addr.Length != 1) throw new UserException("Too many parameters after host name or address.");

				if (string.IsNullOrEmpty(LoginUsername = ts.ReadLine(IsWhite))) throw new UserException("Missing line 2 with login username.");
				if (string.IsNullOrEmpty(LoginPassword = ts.ReadLine(IsWhite))) throw new UserException("Missing line 3 with login password.");
				string Root;
				if (string.IsNullOrEmpty(Root = ts.ReadLine(IsWhite))) throw new UserException("Missing line 4 with remote FTP root directory.");
				if (!Parse.CheckPathForNoName(ref Root, false, false) || !Parse.CheckPathRooted(Root)) throw new UserException("Invalid remote FTP root directory.");
				// The remote root turns the relative destination from StartUp into a full remote
				// path, so this must run after StartUp.
				ArgPathDst = Root + ArgPathDst;
				while ((Root = ts.ReadLine(IsWhite)) != null) {
					Root = Str.WCTrim(Root).ToLowerInvariant();
					// Each extension must start with '.' and have at least one more character, so
					// " .TXT " becomes ".txt".
					if (Root.Length < 2 || Root[0] != '.') throw new UserException("Invalid file extension.");
					AsciiExtensions.Add(Root);
				}
				AsciiExtensions.TrimExcess();
				ts.Dispose();
				ts = null;
				fs.Close();
			} catch(UserException ex) {
				// Only UserException is rewrapped with the file name; other exceptions pass
				// through unchanged.
				throw new UserException("Error reading FTP configuration from \"" + ArgFtpFile + "\":\r\n" + EVVETIA.ExceptionMessage(ex));
			} finally {
				if (ts != null) ts.Dispose();
				if (fs != null) fs.Dispose();
			}
			return;
		}

	}
}
