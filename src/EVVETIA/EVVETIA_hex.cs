/*
 * Converts a binary file to Intel HEX text, or a HEX file back to binary; the direction depends on
 * whether the source path ends in .hex. StartUp parses the arguments into the fields, then CmdExe
 * calls HexToBin or BinToHex. HexToBin reads the HEX file twice through ReadHex: first with no
 * byte buffer to find the lowest and highest address, then into an array that spans exactly that
 * range. BinToHex reads the whole binary and writes it as one memory area starting at the /A
 * address.
 */
using System;
using System.IO;
using Teltavan;
using Teltavan.File;
using Teltavan.File.Hex;

namespace EVVETIA {
	// hex <source> <destination> [/A<address>] [/T<8|16|32>] [/R<byte>]: binary file to Intel HEX and back.
	public class hex : ICommand {

		private string PathSrc, PathDst;
		private uint OptAddress;
		private HexEnum OptType;
		private byte OptReduce;
		private Boolean OptR, SrcIsHex;

		public int CmdExe() {
			StartUp();
			if (SrcIsHex) HexToBin(); else BinToHex();
			return 0;
		}

		// Reads the HEX file into one area; without bytes only its limits are found.
		private void ReadHex(Read.MemArea Area) {
			using (FileStream fSrc = Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				Ext.LimitFileSizeInt(fSrc.Length);
				Txt tSrc = new Txt(fSrc);
				tSrc.SetEncoding(Txt.BomCreateEncoding(tSrc.BomRead(), Ext.SystemANSICodePage));
				tSrc.StartRead();
				var HR = new Read(tSrc, new Read.MemArea[] { Area }, null);
				HexEnum HexFormat;
				uint BytesRead;
				try {
					// Reader errors are rethrown with the line number the reader had reached, so
					// the user sees where the HEX text is wrong.
					HR.Start(out HexFormat, out BytesRead, false);
				} catch(Exception ex) {
					throw new UserException("Error in file \"" + PathSrc + "\" on line " + HR.LineNumber + ":\r\n" + EVVETIA.ExceptionMessage(ex));
				} finally {
					tSrc.Dispose();
				}
			}
		}

		private void HexToBin() {
			// Low starts at the maximum and High at the minimum, so any recorded address moves
			// both of them. With no data they stay crossed.
			var Limits = new Read.MemArea() {
				Start = uint.MinValue,
				Stop = uint.MaxValue,
				Limit = new Read.MemLimits() { Low = uint.MaxValue, High = uint.MinValue }
			};
			ReadHex(Limits);
			byte[] Bytes = new byte[0];
			// Crossed limits mean the file held no data bytes, and an empty destination is
			// written. For example, data at 0x100..0x1FF gives a 256-byte array.
			if (Limits.Limit.Low <= Limits.Limit.High) {
				Bytes = new byte[Ext.LimitFileSizeInt((long)Limits.Limit.High - Limits.Limit.Low + 1)];
				// Addresses that no record covers keep the fill byte: the /R value when it is
				// given, otherwise 0xFF.
				for (int i = 0; i < Bytes.Length; i++) Bytes[i] = OptR ? OptReduce : (byte)0xFF;
				ReadHex(new Read.MemArea() { Start = Limits.Limit.Low, Stop = Limits.Limit.High, Offset = 0, Bytes = Bytes });
			}
			using (FileStream fDst = Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None)) {
				fDst.Write(Bytes, 0, Bytes.Length);
			}
		}

		private void BinToHex() {
			byte[] Bytes;
			using (FileStream fSrc = Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read)) {
				Bytes = new byte[Ext.LimitFileSizeInt(fSrc.Length)];
				if (!fSrc.ReadAll(Bytes, 0, Bytes.Length)) throw new EndOfStreamException("Unexpected end of file.");
			}
			// The last address must fit in 32 bits. With /A0xFFFFFF00, a 256-byte file ends at
			// 0xFFFFFFFF and passes, while a 257-byte file is refused.
			if ((ulong)OptAddress + (ulong)Bytes.Length > 0x100000000UL) throw new UserException("Too high addresses for the file size.");
			var Area = new Write.MemArea() {
				Start = OptAddress,
				Stop = (uint)(OptAddress + Bytes.Length - 1),
				Offset = 0,
				Position = OptAddress,
				Bytes = Bytes
			};
			using (FileStream fDst = Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None)) {
				Txt tDst = new Txt(fDst);
				tDst.SetEncoding(Txt.BomCreateEncoding(Txt.BomCode.None, Ext.SystemANSICodePage));
				tDst.StartWrite();
				new Write(tDst, new Write.MemArea[] { Area }).Start(OptType, OptR, OptReduce);
				tDst.Dispose();
			}
		}

		private void StartUp() {
			int ArgCnt = 0, ArgPosCnt = 0;
			OptAddress = 0;
			// Defaults are set again on each call: address 0, 32-bit record type and no /R.
			OptType = HexEnum.HEX32;
			OptR = false;
			string Arg, FileExt;
			while ((Arg = Args.GetNext()) != null) {
				ArgCnt++;
				if (Arg.Length > 0 && Arg[0] == '/') {
					// A switch needs a value after its letter. A bare switch or an unknown letter
					// reaches goto Error.
					if (Arg.Length > 2) {
						string Val = Arg.Substring(2);
						switch (char.ToUpperInvariant(Arg[1])) {
							case 'A':
								if (Format.UInt32TryParseArgOptHex(Val, out OptAddress)) continue;
								break;
							case 'T':
								// /T accepts only the exact texts 8, 16 or 32. The /A and /R
								// values go through the Format helpers.
								if (Val == "8") { OptType = HexEnum.HEX8; continue; }
								if (Val == "16") { OptType = HexEnum.HEX16; continue; }
								if (Val == "32") { OptType = HexEnum.HEX32; continue; }
								break;
							case 'R':
								if (Format.ByteTryParseArgOptHex(Val, out OptReduce)) { OptR = true; continue; }
								break;
						}
					}
					goto Error;
				}
				if (ArgPosCnt == 0) {
					PathSrc = Arg;
					if (!Parse.CheckPathForName(ref PathSrc, true, true, out FileExt)) goto Error;
					// Only the source extension decides the direction; the destination's extension
					// is not checked.
					SrcIsHex = FileExt.ToUpperInvariant() == ".HEX";
				} else if (ArgPosCnt == 1) {
					PathDst = Arg;
					if (!Parse.CheckPathForName(ref PathDst, true, true)) goto Error;
				} else goto Error;
				ArgPosCnt++;
			}
			if (ArgPosCnt < 2) throw new UserException("Missing arguments.");
			return;
		Error: throw new UserException("Error in argument #" + ArgCnt + " \"" + Arg + "\".");
		}
	}
}
