/*
 * Patches bytes of one file in place. StartUp takes the file path and one or more patch specs of
 * the form [offset=][search:]replace[@count] into PatchOperList. CmdExe opens the file for
 * exclusive read/write, and AllocBin sizes a buffer for the largest result any patch may need. The
 * file is read into that buffer, and PatchBin applies the patches in argument order. The whole
 * buffer is then written back from position zero. /q suppresses the progress messages.
 */
namespace EVVETIA {
	using System;
	using System.Collections.Generic;
	using Teltavan;
	using Teltavan.File;

	public class bytepatch : ICommand
	{
		public int CmdExe()
		{
			StartUp();
			fsBin = null;
			try
			{
				if (!OptQ) Console.WriteLine("Byte patch of file: " + PathBin);
				fsBin = Ext.Open(PathBin, System.IO.FileMode.Open,
					System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
				Ext.LimitFileSizeLong(fsBin.Length);
				AllocBin();
				// Only the original BinFileSize bytes are read, so any buffer space beyond them
				// stays zero and fills a gap left by a patch written past the old end.
				if (!Ext.ReadAll(fsBin, BinBytes, 0, BinFileSize))
					throw new System.IO.EndOfStreamException("Unexpected end of file.");
				PatchBin();
				fsBin.Position = 0;
				// Writes the whole buffer. AllocBin never makes it shorter than the file, so the
				// file keeps its length or grows. If a patch throws, this write is skipped and the
				// file is left as it was.
				fsBin.Write(BinBytes, 0, BinBytes.Length);
				fsBin.Close();
			}
			finally
			{
				if (fsBin != null) fsBin.Dispose();
			}
			return 0;
		}

		void PatchBin()
		{
			Int32 N;
			foreach (PatchOperClass oper in PatchOperList)
			{
				N = oper.Replace.Length;
				// Without a search pattern, the replace bytes are written starting at Offset,
				// which is 0 when no offset was given.
				if (oper.Search == null)
				{
					Int32 I = oper.Offset;
					if (!OptQ) Console.WriteLine("Patch 0x" + I.ToString("X8")
						+ "=" + Format.HexByteArrayToString(oper.Replace));
					for (Int32 J = 0; J < N; J++) BinBytes[I++] = oper.Replace[J];
				}
				else
				{
					if (!OptQ) Console.WriteLine("Search & replace 0x" + oper.Offset.ToString("X8")
						+ "=" + Format.HexByteArrayToString(oper.Search)
						+ ":" + Format.HexByteArrayToString(oper.Replace)
						+ "@" + oper.Count);
					Int32 K = 0;
					Int32 I;
					// Each search starts at Offset, and after a match Offset moves past the
					// written bytes. With search of 2 bytes, replace of 4 bytes and a match at
					// 0x10, the next search starts at 0x14. Earlier patches are already in the
					// buffer and take part in later searches.
					while ((I = SearchBin(oper)) >= 0)
					{
						++K;
						if (!OptQ) Console.WriteLine("Match #" + K.ToString() +
							" at 0x" + I.ToString("X8"));
						for (Int32 J = 0; J < N; J++) BinBytes[I++] = oper.Replace[J];
						oper.Offset = I;
					}
					// A Count of 0, the default, accepts any number of matches, including none.
					// Otherwise the exact number is required, and the exception stops the file
					// from being written.
					if ((oper.Count > 0) && (oper.Count != K)) throw new System.IO.IOException(
						"Found matches is not " + oper.Count.ToString() + ".");
				}
			}
		}

		Int32 SearchBin(PatchOperClass oper)
		{
			Int32 SearchSize = oper.Search.Length;
			// Matches are only sought where the whole pattern fits inside the original length, not
			// the grown buffer. With 0x100 bytes and a 4-byte pattern, the last start is 0xFC.
			Int32 LastPos = BinFileSize - SearchSize;
			for (Int32 Pos = oper.Offset; Pos <= LastPos; Pos++)
			{
				Boolean found = true;
				for (Int32 I = 0; I < SearchSize; I++)
				{
					if (BinBytes[Pos + I] != oper.Search[I])
					{
						found = false;
						break;
					}
				}
				if (found) return Pos;
			}
			return -1;
		} // End of SearchBin().

		void AllocBin()
		{
			Int64 OriginalFileSize = fsBin.Length;
			if (!OptQ) Console.WriteLine("Original file size: 0x" + OriginalFileSize.ToString("X8"));
			// 0x10000000 is 256 MB, which keeps every later size and index within Int32.
			if (OriginalFileSize > 0x10000000)
				throw new System.IO.IOException("File size too big. Max is 256 MB.");
			this.BinFileSize = (Int32)OriginalFileSize;
			Int64 NewSize = OriginalFileSize;
			Int64 NewFileSize;
			foreach (PatchOperClass oper in PatchOperList)
			{
				if (oper.Search == null)
				{
					// A direct patch needs Offset + Replace.Length bytes. For example, offset
					// 0x100 with 4 bytes on a 0x80-byte file needs 0x104. The sum is taken in
					// Int64.
					NewFileSize = (Int64)oper.Offset + oper.Replace.Length;
				}
				else
				{
					if (oper.Search.Length > BinFileSize)
						throw new System.IO.IOException("File size too small for searches.");
					// A match can start no later than BinFileSize - Search.Length, so a
					// replacement written there ends at most at that plus Replace.Length.
					NewFileSize = BinFileSize - oper.Search.Length + oper.Replace.Length;
				}
				if (NewSize < NewFileSize) NewSize = NewFileSize;
			}
			if (!OptQ && (NewSize != OriginalFileSize)) Console.WriteLine(
				"New file size: 0x" + NewSize.ToString("X8"));
			if (NewSize > 0x10000000)
				throw new System.IO.IOException("File size too big. Max is 256 MB.");
			this.BinBytes = new Byte[(Int32)NewSize];
		}

		void StartUp()
		{
			Int32 ArgNr = 0;
			Int32 ArgNrPath = 0;
			PatchOperList = new List<PatchOperClass>(16);
			OptQ = false;
			String ArgN;
			while ((ArgN = EVVETIA.Args.GetNext()) != null)
			{
				++ArgNr;
				Int32 Length;
				if ((Length = ArgN.Length) > 0)
				{
					if (ArgN[0] == '/')
					{
						// Options must be exactly two characters, and only /q is known.
						Length -= 2;
						if (Length != 0) goto ErrExit;
						switch (Char.ToUpperInvariant(ArgN[1]))
						{
						case 'Q': OptQ = true; break;
						default: goto ErrExit;
						}
					}
					else
					{
						// The first non-option argument is the file to patch; every later one is a
						// patch spec.
						switch (ArgNrPath)
						{
						case 0:
							PathBin = ArgN;
							if (!Parse.CheckPathForName(ref PathBin, true, true)) goto ErrExit;
							break;
						default:
							PatchOperClass oper = new PatchOperClass();
							// The parts are split off in order: the text before "=" is Offset,
							// then the text before ":" is Search, then the text after "@" is
							// Count, and the rest is Replace. Count is accepted only together with
							// a search pattern.
							String[] Pieces = ArgN.Split('=');
							if (Pieces.Length > 2) goto ErrExit;
							if (Pieces.Length == 2)
							{
								if (!Format.Int32TryParseArgOptHex(Pieces [0], out oper.Offset)
									|| (oper.Offset < 0)) goto ErrExit;
								Pieces[0] = Pieces[1]; // ByteString
							}
							Pieces = Pieces[0].Split(':');
							if (Pieces.Length > 2) goto ErrExit;
							if (Pieces.Length == 2)
							{
								oper.Search = Format.ByteArrayTryParseArgOptHex(Pieces [0]);
								if (oper.Search == null) goto ErrExit;
								Pieces[0] = Pieces[1]; // ByteString
							}
							Pieces = Pieces[0].Split('@');
							if ((Pieces.Length > 2) || ((Pieces.Length == 2)
								&& ((oper.Search == null)
								|| !Format.Int32TryParseArgOptHex(Pieces [1], out oper.Count)
								|| (oper.Count < 0)))) goto ErrExit;
							oper.Replace = Format.ByteArrayTryParseArgOptHex(Pieces [0]);
							if (oper.Replace == null) goto ErrExit;
							PatchOperList.Add(oper);
							break;
						}
						++ArgNrPath;
					}
				}
				else goto ErrExit;
			} // End of while ((ArgN = Args.GetNext()) != null).
			PatchOperList.TrimExcess();
			// Arguments without any patch spec, including no arguments at all, are rejected.
			if (PatchOperList.Count < 1)
				throw new UserException("Missing arguments.");
			return;
			ErrExit:
			throw new UserException("Error in argument #" + ArgNr.ToString() + " \"" + ArgN + "\".");
		}

		/// <summary>
		/// Offset is both the parsed start position and, during PatchBin searches, the moving
		/// position where the next scan starts.
		/// </summary>
		class PatchOperClass
		{
			public Int32 Offset;
			public Byte[] Search;
			public Byte[] Replace;
			public Int32 Count;
		} // End of PatchOperClass.

		List<PatchOperClass> PatchOperList;
		String PathBin;
		System.IO.FileStream fsBin;
		Byte[] BinBytes;
		Int32 BinFileSize;
		Boolean OptQ;
	}
}
