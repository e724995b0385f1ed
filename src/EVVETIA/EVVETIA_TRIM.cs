using System;
using System.Collections.Generic;
using System.IO;

namespace EVVETIA {
	public class trim : ICommand {
		private List<CPathArg> PathArg;
		private Teltavan.File.Txt.BomCode OptICode;
		private Teltavan.File.Txt.BomCode OptOCode;
		private int OptIPage;
		private int OptOPage;
		private bool OptO;
		private bool OptN;
		private bool OptU;
		private bool OptT;
		private bool OptS;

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
			string CurPath;

			ApplyStar = OptS && PathMask == "*";
			if (ApplyStar) {
				SubDirLst = new List<string>(256);
			}
			using (Teltavan.File.FindFile FindFileTask = new Teltavan.File.FindFile(PathDir + PathMask)) {
				foreach (Teltavan.File.FindData FileData in FindFileTask) {
					if ((FileData.Attributes & (System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System)) != 0) {
					} else if ((FileData.Attributes & System.IO.FileAttributes.Directory) != 0) {
						if (ApplyStar) {
							SubDirLst.Add(FileData.Name);
						}
					} else {
						CurPath = PathDir + FileData.Name;
						Console.WriteLine(CurPath);
						List<string> FileContent = new List<string>(1024);
						using (FileStream FS = Teltavan.File.Ext.Open(CurPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
							Teltavan.File.Ext.LimitFileSizeInt(FS.Length);
							Teltavan.File.Txt TxtStrm = new Teltavan.File.Txt(FS);
							Teltavan.File.Txt.BomCode InCode = TxtStrm.BomRead();
							Teltavan.Chr.IsCharTypeDelegate LineIsChar;
							if (InCode == Teltavan.File.Txt.BomCode.None) InCode = OptICode;
							if (InCode == Teltavan.File.Txt.BomCode.None) {
								if (!OptO || OptOCode == Teltavan.File.Txt.BomCode.None) {
									if (OptT) {
										LineIsChar = Teltavan.Chr.IsAnsiWhiteOrCtrlExS;
									} else {
										LineIsChar = Teltavan.Chr.IsAnsiWhiteOrCtrlExST;
									}
								} else {
									if (OptT) {
										LineIsChar = Teltavan.Chr.IsWhiteOrCtrlExS;
									} else {
										LineIsChar = Teltavan.Chr.IsWhiteOrCtrlExST;
									}
								}
							} else {
								if (OptT) {
									LineIsChar = Teltavan.Chr.IsWhiteOrCtrlExS;
								} else {
									LineIsChar = Teltavan.Chr.IsWhiteOrCtrlExST;
								}
							}
							TxtStrm.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(InCode, OptIPage));
							TxtStrm.StartRead();
							string CLine;
							while ((CLine = TxtStrm.ReadLine(LineIsChar)) != null) {
								FileContent.Add(Teltavan.Str.WCTrimEnd(CLine));
							}
							FS.SetLength(0);
							if (OptU) TxtStrm.NewLine = "\n";
							if (OptO) InCode = OptOCode;
							if (!OptN) TxtStrm.BomWrite(InCode);
							TxtStrm.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(InCode, OptO ? OptOPage : OptIPage));
							TxtStrm.StartWrite();
							foreach (string CLine2 in FileContent) {
								TxtStrm.WriteLine(CLine2);
							}
							TxtStrm.Flush();
						}
					}
				}
			}
			if (OptS) {
				if (SubDirLst == null) {
					SubDirLst = Teltavan.File.FindFile.QuickDirs(PathDir, false);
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
			OptICode = Teltavan.File.Txt.BomCode.None;
			OptOCode = Teltavan.File.Txt.BomCode.None;
			OptIPage = Teltavan.File.Ext.SystemANSICodePage;
			OptOPage = OptIPage;
			OptO = false;
			OptN = false;
			OptU = false;
			OptT = false;
			OptS = false;
			string cur;
			int curlen;
			CPathArg NewPArg;
			while ((cur = Args.GetNext()) != null) {
				COptCnt++;
				curlen = cur.Length;
				if (curlen <= 0) throw ArgError(COptCnt, cur);
				if (cur[0] == '/') {
					curlen -= 2;
					if (curlen < 0) throw ArgError(COptCnt, cur);
					if (curlen == 0) {
						char OptChr1 = char.ToUpperInvariant(cur[1]);
						switch (OptChr1) {
							case 'N':
								OptN = true;
								continue;
							case 'U':
								OptU = true;
								continue;
							case 'T':
								OptT = true;
								continue;
							case 'S':
								OptS = true;
								continue;
							default:
								throw ArgError(COptCnt, cur);
						}
					} else {
						char OptChr1 = char.ToUpperInvariant(cur[1]);
						switch (OptChr1) {
							case 'I':
								if (!Format.ParseBomCode(cur.Substring(2), out OptICode, out OptIPage)) {
									throw ArgError(COptCnt, cur);
								}
								continue;
							case 'O':
								if (!Format.ParseBomCode(cur.Substring(2), out OptOCode, out OptOPage)) {
									throw ArgError(COptCnt, cur);
								}
								OptO = true;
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
			PathArg.TrimExcess();
			if (PathArg.Count >= 1) {
				return;
			}
			throw new Teltavan.UserException("Missing arguments.");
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
