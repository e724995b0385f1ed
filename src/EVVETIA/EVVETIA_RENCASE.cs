using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace EVVETIA {
	public class rencase : ICommand {
		private List<CPathArg> PathArg;
		private CultureInfo CultInfo;
		private bool OptS;
		private bool OptL;
		private bool OptU;
		private bool OptD;
		private bool OptB;
		private bool OptX;

		public int CmdExe() {
			StartUp();
			foreach (CPathArg PArg in PathArg) {
				ProcDir(PArg.PathDir, PArg.PathMask);
			}
			return 0;
		}

		private void ProcDir(string PathDir, string PathMask) {
			List<string> SubDirLst = null;
			bool ApplyStar;
			string CurName;
			string NewPath;

			ApplyStar = OptS && PathMask == "*";
			if (ApplyStar) {
				SubDirLst = new List<string>(256);
			}
			using (Teltavan.File.FindFile FindFileTask = new Teltavan.File.FindFile(PathDir + PathMask)) {
				foreach (Teltavan.File.FindData FileData in FindFileTask) {
					if ((FileData.Attributes & System.IO.FileAttributes.Directory) != 0) {
						if (ApplyStar) {
							SubDirLst.Add(FileData.Name);
						}
						if (OptD || OptB) {
							CurName = FileData.Name;
							if (OptL) {
								CurName = CurName.ToLower(CultInfo);
							} else {
								CurName = CurName.ToUpper(CultInfo);
							}
							if (string.CompareOrdinal(CurName, FileData.Name) != 0) {
								NewPath = PathDir + FileData.Name;
								Console.WriteLine(NewPath + '\\');
								if (OptX) {
									Teltavan.File.API.MoveFile(NewPath, PathDir + CurName);
								}
							}
						}
					} else {
						if (OptD && !OptB) {
							continue;
						}
						CurName = FileData.Name;
						if (OptL) {
							CurName = CurName.ToLower(CultInfo);
						} else {
							CurName = CurName.ToUpper(CultInfo);
						}
						if (string.CompareOrdinal(CurName, FileData.Name) != 0) {
							NewPath = PathDir + FileData.Name;
							Console.WriteLine(NewPath);
							if (OptX) {
								Teltavan.File.API.MoveFile(NewPath, PathDir + CurName);
							}
						}
					}
				}
			}
			if (OptS) {
				if (SubDirLst == null) {
					SubDirLst = Teltavan.File.FindFile.QuickDirs(PathDir, true);
				}
				SubDirLst.TrimExcess();
				foreach (string SubDir in SubDirLst) {
					ProcDir(PathDir + SubDir + '\\', PathMask);
				}
			}
		}

		private void StartUp() {
			int COptCnt = 0;
			PathArg = new List<CPathArg>(8);
			string cur;
			int curlen;
			string ArgChr = null;
			OptS = false;
			OptL = false;
			OptU = false;
			OptD = false;
			OptB = false;
			OptX = false;
			CPathArg NewPArg;
			char OptChr1;
			while ((cur = Args.GetNext()) != null) {
				COptCnt++;
				curlen = cur.Length;
				if (curlen <= 0) throw ArgError(COptCnt, cur);
				if (cur[0] == '/') {
					curlen -= 2;
					if (curlen < 0) throw ArgError(COptCnt, cur);
					if (curlen == 0) {
						OptChr1 = char.ToUpperInvariant(cur[1]);
						switch (OptChr1) {
							case 'B':
								OptB = true;
								continue;
							case 'C':
								ArgChr = ".";
								continue;
							case 'D':
								OptD = true;
								continue;
							case 'L':
								OptL = true;
								continue;
							case 'S':
								OptS = true;
								continue;
							case 'U':
								OptU = true;
								continue;
							case 'X':
								OptX = true;
								continue;
							default:
								throw ArgError(COptCnt, cur);
						}
					} else {
						OptChr1 = char.ToUpperInvariant(cur[1]);
						switch (OptChr1) {
							case 'C':
								ArgChr = cur.Substring(2);
								continue;
							default:
								throw ArgError(COptCnt, cur);
						}
					}
				} else {
					NewPArg = new CPathArg();
					if (!Teltavan.File.Parse.SplitPathForDir(cur, out NewPArg.PathDir, out NewPArg.PathMask, true, true)) {
						throw ArgError(COptCnt, cur);
					}
					PathArg.Add(NewPArg);
				}
			}
			CultInfo = Format.CreateCulture(ArgChr);
			PathArg.TrimExcess();
			if (!OptL && !OptU) {
				throw new Teltavan.UserException("One of option /l or /u must be used.");
			}
			if (OptL && OptU) {
				throw new Teltavan.UserException("Only one of the options /l and /u may be used.");
			}
			if (OptD && OptB) {
				throw new Teltavan.UserException("Only one of the options /d and /b may be used.");
			}
			if (PathArg.Count < 1) {
				throw new Teltavan.UserException("Missing arguments.");
			}
		}

		private static Teltavan.UserException ArgError(int ArgNo, string Arg) {
			return new Teltavan.UserException("Error in argument #" + ArgNo.ToString() + " \"" + Arg + "\".");
		}

		private class CPathArg {
			public string PathDir;
			public string PathMask;
		}
	}
}
