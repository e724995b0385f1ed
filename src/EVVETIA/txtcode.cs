/*
 * Converts a text file from one encoding to another. Without a destination path it prints the byte
 * order mark found in the file, and with /C it lists the installed code pages. CmdExe first runs
 * StartUp, which resets every field and fills them from the command-line arguments. CodePages and
 * TxtCode then read those fields, though TxtCode also resolves AUTO source and destination codes
 * in place. TxtCode detects the source BOM, builds a decoder and an encoder, and streams the file
 * through them in 4096-byte reads, writing a BOM first unless /N is given.
 */
using System;
using System.IO;
using System.Text;
using Teltavan;
using Teltavan.File;

namespace EVVETIA
{
	public class txtcode : ICommand
	{
		// Variables.

		private string   PathSrc;
		/// <summary>
		/// A null destination makes TxtCode only report the detected BOM instead of converting.
		/// </summary>
		private string   PathDst;
		/// <summary>
		/// CodeSrc stays AUTO unless /I sets it; TxtCode then replaces AUTO with the code read from
		/// the source BOM.
		/// </summary>
		private Code     CodeSrc;
		private Code     CodeDst;
		private int      CodePageSrc;
		private int      CodePageDst;
		private bool     OptN;
		private bool     OptC;
		/// <summary>
		/// Filled once in StartUp and shared by CodePages for the listing and by ParseCode for
		/// checking numeric code pages.
		/// </summary>
		private EncodingInfo[] EncodingInfoList;

		// Methods.

		public int CmdExe()
		{
			StartUp();

			if (OptC)
				CodePages();
			else
				TxtCode();

			return 0;
		}

		//---------------------------------------

		private void TxtCode()
		{
			using (FileStream fSrc = Ext.Open(PathSrc, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				Ext.LimitFileSizeInt(fSrc.Length);
				Code bomSrc = DetectBom(fSrc);

				// An explicit /I code overrides the BOM, and a mismatch only prints a warning. A
				// file without a BOM reads as CP, never warns, and under AUTO is decoded with the
				// default ANSI page.
				if (CodeSrc == Code.AUTO)
					CodeSrc = bomSrc;
				else if ((bomSrc != Code.CP) && (CodeSrc != bomSrc))
					Console.WriteLine("WARNING! BOM mismatch in \"" + PathSrc + "\".");

				// The default case throws for any value BomRead returns outside the six known BOM
				// codes.
				if (PathDst == null)
				{
					string name;

					switch (bomSrc)
					{
						case Code.CP:
							name = "None";
							break;
						case Code.UTF8:
							name = "UTF8";
							break;
						case Code.UTF16LE:
							name = "UTF16LE";
							break;
						case Code.UTF16BE:
							name = "UTF16BE";
							break;
						case Code.UTF32LE:
							name = "UTF32LE";
							break;
						case Code.UTF32BE:
							name = "UTF32BE";
							break;
						default:
							throw new InternalException();
					}

					Console.WriteLine("Detected BOM in \"" + PathSrc + "\" = " + name);
				}
				else
				{
					Encoding encSrc, encDst;

					encSrc = null;
					encDst = null;

					// UTF-7 has no Txt BOM code, so its encodings are built here; every other code
					// goes through Txt.BomCreateEncoding by numeric cast.
					if (CodeSrc == Code.UTF7)
						encSrc = new UTF7Encoding(true);
					else
						encSrc = Txt.BomCreateEncoding((Txt.BomCode) CodeSrc, CodePageSrc);

					using (FileStream fDst = Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						if (CodeDst == Code.UTF7)
							encDst = new UTF7Encoding(false);
						else
						{
							// AUTO has no meaning for output, so /OAUTO falls back to the
							// code-page encoding.
							if (CodeDst == Code.AUTO)
								CodeDst = Code.CP;

							encDst = Txt.BomCreateEncoding((Txt.BomCode) CodeDst, CodePageDst);
						}

						// WriteBom writes nothing for CP and UTF-7, so /N changes only the Unicode
						// outputs.
						if (OptN == false) // Create Bom?
							WriteBom(fDst, CodeDst);

						Decoder decSrc = encSrc.GetDecoder();
						Encoder encDd  = encDst.GetEncoder();

						// bufChar must hold every char decoded from one 4096-byte read, and
						// bufByte must hold the encoded form of all those chars.
						int si    = encSrc.GetMaxCharCount(4096); // Source character count.
						int db    = encDst.GetMaxByteCount(si);   // Destination maximum byte count.

						// bufByte also receives each 4096-byte read, so it can't be smaller than
						// that even when GetMaxByteCount returns less.
						if (db < 4096)
							db = 4096;

						byte[] bufByte = new byte[db];  // Source/destination byte buffer.
						char[] bufChar = new char[si];  // Source/destination character buffer.

						// The Decoder and Encoder keep state between reads, so a multibyte
						// sequence or surrogate pair split across a 4096-byte boundary is finished
						// on the next pass. The encoder may overwrite bufByte because its bytes
						// were already decoded into bufChar.
						while ((db = fSrc.Read(bufByte, 0, 4096)) != 0)
						{
							// Decode partial:
							si = decSrc.GetChars(bufByte, 0, db, bufChar, 0);

							if (si > 0)
							{
								// Encode partial:
								db = encDd.GetBytes(bufChar, 0, si, bufByte, 0, false);
								
								// Write encoded part:
								if (db > 0)
									fDst.Write(bufByte, 0, db);
							}
						}

						// Flush the decoder and encoder states left from the last part.
						si = decSrc.GetChars(bufByte, 0, 0, bufChar, 0, true);
						db = encDd.GetBytes(bufChar, 0, si, bufByte, 0, true);
						
						// Write last encoded part:
						if (db > 0)
							fDst.Write(bufByte, 0, db);
					}
				}
			}
		}

		//---------------------------------------

		private Code DetectBom(FileStream fSrc)
		{
			// Txt wraps the same stream that TxtCode reads afterwards, and its result is cast by
			// number from Txt.BomCode into Code.
			Txt ft = new Txt(fSrc);
			return (Code) ft.BomRead();
		}

		//---------------------------------------

		private void WriteBom(FileStream fDst, Code Bom)
		{
			// Any value outside the seven listed, such as an unresolved AUTO, throws; TxtCode
			// turns AUTO into CP before calling.
			switch (Bom)
			{
				case Code.CP:
				case Code.UTF7: // No Bom!
					break;

				case Code.UTF8:
				case Code.UTF16LE:
				case Code.UTF16BE:
				case Code.UTF32LE:
				case Code.UTF32BE:
					{
						Txt ft = new Txt(fDst);
						ft.BomWrite((Txt.BomCode) Bom);
					}
					break;

				default:
					throw new InternalException();
			}
		}

		//---------------------------------------

		private void CodePages()
		{
			foreach (EncodingInfo ei in EncodingInfoList)
			{
				string name = ei.Name;

				if (String.IsNullOrEmpty(name))
					name = "-";

				int page = ei.CodePage;

				// A page equal to both the system ANSI and OEM page gets both tags appended.
				if (page == Ext.SystemANSICodePage)
					name += "\t(Current system Windows ANSI code page)";

				if (page == Ext.SystemOEMCodePage)
					name += "\t(Current system OEM code page)";

				Console.WriteLine(page.ToString() + "\t" + name);
			}
		}

		//---------------------------------------

		private void StartUp()
		{
			int iArg = 0;
			int nPar = 0;

			// Every field is reset here, so no value carries over from an earlier run of the same
			// instance.
			EncodingInfoList = Encoding.GetEncodings();
			PathSrc = null;
			PathDst = null;
			CodeSrc = Code.AUTO;
			// Output defaults to UTF-8 with a BOM, and both code pages default to the system ANSI
			// page until /I or /O sets them.
			CodeDst = Code.UTF8;
			CodePageSrc = Ext.SystemANSICodePage;
			CodePageDst = Ext.SystemANSICodePage;
			OptN = false;
			OptC = false;

			string arg;
			int lenArg;
			char opt;
			
			while ((arg = Args.GetNext()) != null)
			{
				iArg++;

				lenArg = arg.Length;
				if (lenArg <= 0)
					goto errArg;
				
				// Options may appear anywhere among the paths. "/" alone leaves lenArg at -1 and
				// fails, a two-char option must be /C or /N, and a longer one must be /I or /O
				// followed by a code; for example "/outf16le" passes "utf16le" to ParseCode.
				if (arg[0] == '/')
				{
					lenArg -= 2;
					if (lenArg < 0)
						goto errArg;
					
					if (lenArg == 0)
					{
						opt = Char.ToUpperInvariant(arg[1]);

						if (opt == 'C')
							OptC = true;
						else if (opt == 'N')
							OptN = true;
						else
							goto errArg;
					}
					else
					{
						switch (Char.ToUpperInvariant(arg[1]))
						{
							case 'I':
								if (!ParseCode(arg.Substring(2), out CodeSrc, out CodePageSrc))
									goto errArg;

								break;

							case 'O':
								if (!ParseCode(arg.Substring(2), out CodeDst, out CodePageDst))
									goto errArg;

								break;

							default:
								goto errArg;
						}
					}

					continue;
				}
				else if (nPar == 0)
				{
					PathSrc = arg;
					if (!Parse.CheckPathForName(ref PathSrc, true, true))
						goto errArg;
				}
				else if (nPar == 1)
				{
					PathDst = arg;
					if (!Parse.CheckPathForName(ref PathDst, true, true))
						goto errArg;
				}
				else
					goto errArg;
				
				nPar++;
			}

			// /C needs no source path; paths given together with /C are parsed but not used.
			if ((OptC == false) && (PathSrc == null))
				throw new UserException("Missing arguments.");
			
			return;
			
			errArg:
			throw new UserException("Error in argument #" + iArg + " \"" + arg + "\".");
		}

		//---------------------------------------

		private bool ParseCode(string Name, out Code CodeEnum, out int Page)
		{
			// These defaults make the ANSI and OEM cases return CP with the chosen page, and every
			// Unicode case return page 0.
			CodeEnum = Code.CP;
			Page = 0;

			string code = Name.ToUpperInvariant();

			switch (code)
			{
				case "AUTO":
					CodeEnum = Code.AUTO;
					return true;

				case "ANSI":
					Page = Ext.SystemANSICodePage;
					return true;

				case "OEM":
					Page = Ext.SystemOEMCodePage;
					return true;

				case "UTF7":
					CodeEnum = Code.UTF7;
					return true;

				case "UTF8":
					CodeEnum = Code.UTF8;
					return true;

				case "UTF16LE":
					CodeEnum = Code.UTF16LE;
					return true;

				case "UTF16BE":
					CodeEnum = Code.UTF16BE;
					return true;

				case "UTF32LE":
					CodeEnum = Code.UTF32LE;
					return true;

				case "UTF32BE":
					CodeEnum = Code.UTF32BE;
					return true;
			}

			// Any other name is read as a number. For example "850" passes only if an installed
			// encoding has code page 850, and otherwise a UserException stops the command instead
			// of the generic argument error. Page 0 is accepted without a lookup.
			if (Format.Int32TryParseArgOptHex(Name, out Page) == false)
				return false;

			if (Page < 0)
				return false;

			if (Page == 0)
				return true;

			foreach (EncodingInfo ei in EncodingInfoList)
			{
				if (Page == ei.CodePage)
					return true;
			}

			throw new UserException("The code page " + Page.ToString() + " does not exist in this system.");
		}

		//---------------------------------------

		private enum Code
		{
			/// <summary>
			/// Casts to and from Txt.BomCode convert by numeric value, so changing these numbers
			/// changes which Txt.BomCode each member maps to; UTF7 and AUTO are handled only in
			/// this command.
			/// </summary>
			CP     = 0,
			UTF8   = 1,
			UTF16LE= 2,
			UTF16BE= 3,
			UTF32LE= 4,
			UTF32BE= 5,
			UTF7   = 6,
			AUTO   = 7
		}
	}
}
