/*
 * Reports the byte-order mark found at the start of each file that matches the path arguments,
 * printing one console line per file. StartUp parses options and paths into the instance fields.
 * CmdExe then passes each path to ProcDir. ProcDir reads each file's mark with Txt.BomRead and
 * decides from /i or /n and BomArg whether to print it. With /s, ProcDir recurses into
 * subdirectories. A failure on one file is printed on that file's line, and the walk goes on.
 */
namespace EVVETIA {
	using System;
	using System.Collections.Generic;
	using Teltavan;
	using Teltavan.File;
	using static Teltavan.File.Txt;

	public class bom : ICommand
	{
		public int CmdExe()
		{
			StartUp();
			foreach (CPathArg arg in PathArg) ProcDir(arg.PathDir, arg.PathMask);
			return 0;
		}

		void ProcDir(String PathDir, String PathMask)
		{
			List<String> subdirs = null;
			// With /s and mask "*", the listing below already returns the subdirectories, so they
			// are collected as they come. Otherwise subdirs stays null, and the subdirectories are
			// listed by a separate QuickDirs call after the loop.
			if (OptS && (PathMask == "*")) subdirs = new List<String>(256);
			using (FindFile ff = new FindFile(PathDir + PathMask))
			{
				foreach (FindData fD in ff)
				{
					// Entries marked hidden or system are skipped, directories included, so such
					// directories are not collected for recursion here.
					if (((fD.Attributes & System.IO.FileAttributes.Hidden) != 0) ||
						((fD.Attributes & System.IO.FileAttributes.System) != 0)) continue;
					if ((fD.Attributes & System.IO.FileAttributes.Directory) != 0)
					{
						if (subdirs != null) subdirs.Add(fD.Name);
					}
					else
					{
						string PathName = PathDir + fD.Name;
						try
						{
							using (System.IO.FileStream fs = Ext.Open(PathName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
							{
								Ext.LimitFileSizeInt(fs.Length);
								Txt txt = new Txt(fs);
								BomCode bom = txt.BomRead();
								// Without /i, the path and mark are printed for every file, or,
								// with /n, only for files whose mark differs from BomArg. With /i,
								// only the bare path is printed, and only when the mark equals
								// BomArg.
								if (!OptI)
								{
									if (!OptN || (bom != BomArg))
									{
										Console.WriteLine(PathName + "\t" + bom.ToString());
									}
								}
								else if (bom == BomArg)
								{
									Console.WriteLine(PathName);
								}
							} // End of using (System.IO.FileStream fs).
						}
						catch (Exception ex)
						{
							// Any exception from opening or reading this file is reported on its
							// line, so the remaining files and directories are still processed.
							Console.WriteLine(PathName + "\tERROR: " + EVVETIA.ExceptionMessage(ex));
						}
					}
				} // End of foreach FindData.
			} // End of using FindFile.
			if (OptS)
			{
				if (subdirs == null) subdirs = FindFile.QuickDirs(PathDir, false);
				subdirs.TrimExcess();
				// Each subdirectory path gets a trailing backslash so that later concatenation
				// with file names stays valid; the mask is passed down unchanged.
				foreach (String subdir in subdirs) ProcDir(PathDir + subdir + "\\", PathMask);
			}
		}

		void StartUp()
		{
			int ArgNr = 0;
			PathArg = new List<CPathArg>(8);
			OptS = false;
			OptI = false;
			OptN = false;
			String ArgN;
			while ((ArgN = EVVETIA.Args.GetNext()) != null)
			{
				++ArgNr;
				Int32 Len;
				if ((Len = ArgN.Length) > 0)
				{
					if (ArgN[0] == '/')
					{
						// Len becomes the number of characters after the slash and letter, so a
						// lone "/" fails. Exactly "/s" takes the first switch, while /i and /n
						// need a code name suffix such as "/iutf8".
						if ((Len -= 2) < 0) goto ErrExit;
						if (Len == 0)
						{
							switch (Char.ToUpperInvariant(ArgN[1]))
							{
							case 'S': OptS = true;
								goto NextArg;
							default: goto ErrExit;
							}
						}
						switch (Char.ToUpperInvariant(ArgN[1]))
						{
						case 'I':
							if (!ParseCode(ArgN.Substring(2), out BomArg)) goto ErrExit;
							OptI = true;
							goto NextArg;
						case 'N':
							if (!ParseCode(ArgN.Substring(2), out BomArg)) goto ErrExit;
							OptN = true;
							goto NextArg;
						default: goto ErrExit;
						}
					}
					CPathArg oD = new CPathArg();
					if (!Parse.SplitPathForDir(ArgN, out oD.PathDir, out oD.PathMask,
						true, true)) goto ErrExit;
					PathArg.Add(oD);
				}
				else goto ErrExit;
				NextArg: ;
			} // End of while ((ArgN = Args.GetNext()) != null).
			// Both /i and /n write their parsed code into BomArg, so only one of them may be
			// given.
			if (OptI && OptN) throw new UserException(
				"Only one of the options /i and /n may be used.");
			// Without any path argument, an empty directory prefix with mask "*" is processed.
			if (PathArg.Count <= 0)
			{
				CPathArg oD = new CPathArg();
				oD.PathDir = String.Empty;
				oD.PathMask = "*";
				PathArg.Add(oD);
			}
			PathArg.TrimExcess();
			return;
			// Reached only by goto; ArgNr and ArgN still identify the argument that failed.
			ErrExit:
			throw new UserException("Error in argument #" + ArgNr.ToString() + " \"" + ArgN + "\".");
		}

		class CPathArg
		{
			public String PathDir;
			public String PathMask;
		} // End of CPathArg.

		/// <summary>
		/// Matches the option suffix without regard to case. An unknown name returns false with
		/// Code left at None, and the caller then rejects the argument.
		/// </summary>
		bool ParseCode(String Name, out BomCode Code)
		{
			Code = BomCode.None;
			switch (Name.ToUpperInvariant())
			{
			case "NONE":
				return true;
			case "UTF8":
				Code = BomCode.UTF8;
				return true;
			case "UTF16LE":
				Code = BomCode.UTF16LE;
				return true;
			case "UTF16BE":
				Code = BomCode.UTF16BE;
				return true;
			case "UTF32LE":
				Code = BomCode.UTF32LE;
				return true;
			case "UTF32BE":
				Code = BomCode.UTF32BE;
				return true;
			}
			return false;
		} // End of ParseCode().

		List<CPathArg> PathArg;
		BomCode BomArg;
		bool OptS;
		bool OptI;
		bool OptN;
	}
}
