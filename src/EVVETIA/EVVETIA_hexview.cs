/*
 * Reads an Intel HEX file with Read, which is handed the output writer, then writes a summary of
 * the format, bytes read, lowest and highest address and memory size. StartUp parses a source
 * path, an optional destination and output options. CmdExe opens the source, selects the console
 * or a file through OpenDstTxtWriter, runs the reader and closes the output through
 * CloseDstTxtWriter.
 */
using System;
using System.IO;
using Teltavan;
using Teltavan.File;
using Teltavan.File.Hex;

namespace EVVETIA {
	public class hexview : ICommand {

		private string PathSrc, PathDst;
		private Txt.BomCode OptOCode;
		private int OptOPage;
		private Boolean OptN, OptU;

		private FileStream fSrc;
		private Txt tSrc;
		private FileStream fDst;
		private Txt.Writer wDst;
		private TextWriter TxtWriter;

		/// <summary>
		/// Exceptions are not caught here; finally only releases whatever was opened, and the
		/// exception reaches the caller.
		/// </summary>
		public int CmdExe() {

			StartUp();

			fSrc = null; tSrc = null;
			fDst = null; wDst = null;
			try {

				fSrc = Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read);
				Ext.LimitFileSizeInt(fSrc.Length);
				tSrc = new Txt(fSrc);
				tSrc.SetEncoding(Txt.BomCreateEncoding(tSrc.BomRead(), Ext.SystemANSICodePage));
				tSrc.StartRead();

				OpenDstTxtWriter();

				// read the Intel HEX file data

				var FileLimits = new Read.MemArea() {
					Start = uint.MinValue,
					Stop = uint.MaxValue,
					Limit = new Read.MemLimits() { Low = uint.MaxValue, High = uint.MinValue }
				};
				// One area covers the whole 32-bit range. Its limits start inverted, with Low at
				// the maximum and High at the minimum, so reading can narrow them to the addresses
				// actually present.
				var FileAreas = new Read.MemArea[]{ FileLimits };

				var HR = new Read(tSrc, FileAreas, TxtWriter);
				HexEnum HexFormat;
				uint BytesRead;
				try {
					HR.Start(out HexFormat, out BytesRead, false);
				} catch(Exception ex) {
					// Reader errors are rethrown with the source path and the line number the
					// reader had reached.
					throw new UserException("Error in file \"" + PathSrc + "\" on line " + HR.LineNumber + ":\r\n" + EVVETIA.ExceptionMessage(ex));
				}
				// If no data was read, the limits stay inverted and the size is 0. Otherwise the
				// size is inclusive: Low 0x0100 and High 0x01FF give 0x100.
				var FileSize = FileLimits.Limit.Low > FileLimits.Limit.High ? 0u : FileLimits.Limit.High - FileLimits.Limit.Low + 1;

				TxtWriter.WriteLine();
				TxtWriter.WriteLine(" Intel HEX File = \"" + PathSrc + "\"");
				TxtWriter.WriteLine("         Format = " + HexFormat);
				TxtWriter.WriteLine("     Bytes Read = 0x" + BytesRead.ToString("X8") + " (" + Ext.SizeToString(BytesRead) + ")");
				TxtWriter.WriteLine("    Low Address = 0x" + FileLimits.Limit.Low.ToString("X8"));
				TxtWriter.WriteLine("   High Address = 0x" + FileLimits.Limit.High.ToString("X8"));
				TxtWriter.WriteLine("    Memory Size = 0x" + FileSize.ToString("X8") + " (" + Ext.SizeToString(FileSize) + ")");

				// On success the output is flushed and closed here; after a failure, finally
				// disposes the writer and stream instead.
				CloseDstTxtWriter();

			} finally {
				TxtWriter = null;
				if (wDst != null) wDst.Dispose();
				if (fDst != null) fDst.Dispose();
				if (tSrc != null) tSrc.Dispose();
				if (fSrc != null) fSrc.Dispose();
			}
			return 0;
		}

		/// <summary>
		/// Output goes to the console when there is no destination path. Otherwise the file is
		/// recreated, with LF line ends under /U, no BOM under /N, and the /O encoding.
		/// </summary>
		private void OpenDstTxtWriter() {
			if (PathDst == null) {
				TxtWriter = Console.Out;
				return;
			}
			fDst = Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None);
			var tDst = new Txt(fDst);
			if (OptU) tDst.NewLine = "\n";
			if (!OptN) tDst.BomWrite(OptOCode);
			tDst.SetEncoding(Txt.BomCreateEncoding(OptOCode, OptOPage));
			tDst.StartWrite();
			wDst = new Txt.Writer(tDst);
			TxtWriter = wDst;
		}

		private void CloseDstTxtWriter() {
			if (PathDst != null) {
				TxtWriter = Console.Out;
				// Thrown when a destination path is set but its writer or stream was never opened.
				if (wDst == null) throw new InternalException();
				wDst.Flush();
				wDst.Dispose();
				wDst = null;
				if (fDst == null) throw new InternalException();
				fDst.Close();
				fDst.Dispose();
				fDst = null;
			}
		}

		private void StartUp() {
			int ArgCnt = 0, ArgPosCnt = 0;
			OptOCode = Txt.BomCode.None;
			// Without /O, the output has no BOM and uses the system ANSI code page.
			OptOPage = Ext.SystemANSICodePage;
			OptN = false; OptU = false;
			string Arg;
			while ((Arg = Args.GetNext()) != null) {
				ArgCnt++;
				int ArgLen = Arg.Length;
				// An argument starting with "//" is not an option and is taken as a path.
				if (ArgLen > 0 && Arg[0] == '/' && (ArgLen < 2 || Arg[1] != '/')) {
					ArgLen -= 2;
					if (ArgLen >= 0) {
						if (ArgLen == 0) {
							switch (char.ToUpperInvariant(Arg[1])) {
								case 'N': OptN = true; continue;
								case 'U': OptU = true; continue;
							}
						} else if (char.ToUpperInvariant(Arg[1]) == 'O') {
							if (Format.ParseBomCode(Arg.Substring(2), out OptOCode, out OptOPage)) continue;
						}
					}
					goto Error;
				}
				if (ArgPosCnt == 0) {
					PathSrc = Arg;
					if (!Parse.CheckPathForName(ref PathSrc, true, true)) goto Error;
				} else if (ArgPosCnt == 1) {
					// "CON" in any letter case selects console output and leaves PathDst null.
					if (Arg.ToUpperInvariant() != "CON") {
						PathDst = Arg;
						if (!Parse.CheckPathForName(ref PathDst, true, true)) goto Error;
					}
				} else goto Error;
				ArgPosCnt++;
			}
			if (ArgPosCnt < 1) throw new UserException("Missing arguments.");
			return;
		Error: throw new UserException("Error in argument #" + ArgCnt + " \"" + Arg + "\".");
		}
	}
}
