/*
 * Prints tables for Windows code pages by decoding each byte value from 0 to 255 with the system
 * Encoding. StartUp collects code page numbers and the /c and /p options. With /c, CmdExe prints
 * one merged, sorted, duplicate-free list of the characters decoded from all given pages, and /c
 * wins over /p. With /p, it emits C# source for a byte and char conversion class per page.
 * Otherwise it prints a per-byte table for each page. Each view classifies characters with
 * Char.GetUnicodeCategory and blanks out invisible or combining ones in the character column.
 */
namespace EVVETIA {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Text;
	using Teltavan;
	using Teltavan.File;

	public class chartab : ICommand
	{
		public int CmdExe()
		{
			StartUp();
			if (OptC) ShowUnicodes();
			else if (OptP) foreach (Int32 cp in CodePageList) MakeOneCodePage(cp);
			else foreach (Int32 cp in CodePageList) ShowOneCodePage(cp);
			return 0;
		}

		void ShowOneCodePage(Int32 CodePage)
		{
			Console.WriteLine();
			Console.WriteLine("Windows Code Page: " + CodePage);
			Console.WriteLine();
			Console.WriteLine("Dec   Hex Chr Unicode");
			Console.WriteLine();
			// One byte is decoded at a time. Passing flush as true clears the decoder's state
			// after each call, so one byte's result does not affect the next.
			Byte[] BA = new Byte[1];
			Char[] CA = new Char[4];
			String CS;
			Encoding enc = Encoding.GetEncoding(Ext.CodePageUse(CodePage));
			Decoder dec = enc.GetDecoder();
			Int32 I, K, N;
			StringBuilder SB = new StringBuilder(128);
			for (Int32 J = 0; J <= 255; J++)
			{
				SB.Append(J.ToString("D3")); // Decimal.
				SB.Append("  ");
				SB.Append("0x");
				SB.Append(J.ToString("X2")); // Hex.
				BA[0] = unchecked((Byte)J);
				I = dec.GetChars(BA, 0, 1, CA, 0, true);
				// When a byte decodes to no characters, its row shows only the decimal and hex
				// columns.
				if (I > 0)
				{
					SB.Append("  ");
					CS = new String(CA, 0, I);
					// Only the first decoded character decides the category shown and whether the
					// character is printed.
					UnicodeCategory unicat = Char.GetUnicodeCategory(CS, 0);
					// Characters in these categories are invisible, break lines or combine with
					// nearby text, so a space stands in for them to keep the columns aligned.
					if ((unicat == UnicodeCategory.Control)
						|| (unicat == UnicodeCategory.Format)
						|| (unicat == UnicodeCategory.Surrogate)
						|| (unicat == UnicodeCategory.PrivateUse)
						|| (unicat == UnicodeCategory.LineSeparator)
						|| (unicat == UnicodeCategory.ParagraphSeparator)
						|| (unicat == UnicodeCategory.SpaceSeparator)
						|| (unicat == UnicodeCategory.EnclosingMark)
						|| (unicat == UnicodeCategory.NonSpacingMark)
						|| (unicat == UnicodeCategory.SpacingCombiningMark)
						) SB.Append(' '); // Instead of the char.
					else // Char is allowed.
					{
						SB.Append(CS); // Character.
					}
					SB.Append("  ");
					// Every decoded UTF-16 unit is listed as four hex digits, separated by commas
					// when a byte yields more than one.
					for (K = 0; K < I; K++)
					{
						N = (Int32)CA[K];
						if (K != 0) SB.Append(", ");
						SB.Append("0x");
						SB.Append(N.ToString("X4")); // Unicode hex.
					}
					SB.Append("  ");
					SB.Append(UnicodeCategoryShortName(unicat));
					SB.Append("  ");
					SB.Append(unicat.ToString());
				}
				Console.WriteLine(SB.ToString());
				SB.Length = 0;
			} // End of for J.
		} // End of ShowOneCodePage().

		/// <summary>
		/// Returns the two-letter Unicode general category abbreviation. An enum value not listed
		/// raises InternalException.
		/// </summary>
		String UnicodeCategoryShortName(UnicodeCategory uc)
		{
			switch (uc)
			{
			case UnicodeCategory.UppercaseLetter: return "Lu";
			case UnicodeCategory.LowercaseLetter: return "Ll";
			case UnicodeCategory.TitlecaseLetter: return "Lt";
			case UnicodeCategory.ModifierLetter: return "Lm";
			case UnicodeCategory.OtherLetter: return "Lo";
			case UnicodeCategory.NonSpacingMark: return "Mn";
			case UnicodeCategory.SpacingCombiningMark: return "Mc";
			case UnicodeCategory.EnclosingMark: return "Me";
			case UnicodeCategory.DecimalDigitNumber: return "Nd";
			case UnicodeCategory.LetterNumber: return "Nl";
			case UnicodeCategory.OtherNumber: return "No";
			case UnicodeCategory.SpaceSeparator: return "Zs";
			case UnicodeCategory.LineSeparator: return "Zl";
			case UnicodeCategory.ParagraphSeparator: return "Zp";
			case UnicodeCategory.Control: return "Cc";
			case UnicodeCategory.Format: return "Cf";
			case UnicodeCategory.Surrogate: return "Cs";
			case UnicodeCategory.PrivateUse: return "Co";
			case UnicodeCategory.ConnectorPunctuation: return "Pc";
			case UnicodeCategory.DashPunctuation: return "Pd";
			case UnicodeCategory.OpenPunctuation: return "Ps";
			case UnicodeCategory.ClosePunctuation: return "Pe";
			case UnicodeCategory.InitialQuotePunctuation: return "Pi";
			case UnicodeCategory.FinalQuotePunctuation: return "Pf";
			case UnicodeCategory.OtherPunctuation: return "Po";
			case UnicodeCategory.MathSymbol: return "Sm";
			case UnicodeCategory.CurrencySymbol: return "Sc";
			case UnicodeCategory.ModifierSymbol: return "Sk";
			case UnicodeCategory.OtherSymbol: return "So";
			case UnicodeCategory.OtherNotAssigned: return "Cn";
			}
			throw new InternalException(); // Should not happen.
		} // End of UnicodeCategoryShortName().

		/// <summary>
		/// Writes C# source for a static class CodePageNNN. A byte maps to its decoded char only
		/// when it decodes to exactly one char that is neither a surrogate nor private use; every
		/// other byte maps to '?'.
		/// </summary>
		void MakeOneCodePage(Int32 CodePage)
		{
			Console.WriteLine();
			Console.WriteLine("public static class CodePage" + CodePage);
			Console.WriteLine("{");
			Int32[] CTA = new Int32[256];
			Byte[] BA = new Byte[1];
			Char[] CA = new Char[4];
			Encoding enc;
			Decoder dec;
			Int32 I, nI;
			UnicodeCategory unicat;
			enc = Encoding.GetEncoding(Ext.CodePageUse(CodePage));
			dec = enc.GetDecoder();
			for (I = 0; I < 256; I++)
			{
				BA[0] = unchecked((Byte)I);
				nI = dec.GetChars(BA, 0, 1, CA, 0, true);
				// The category is read from CA[0] even when nothing was decoded, but then nI is
				// not 1 and the byte becomes '?' anyway.
				unicat = Char.GetUnicodeCategory(CA[0]);
				if ((nI != 1) || (unicat == UnicodeCategory.Surrogate)
					|| (unicat == UnicodeCategory.PrivateUse)) CTA[I] = '?';
				else CTA[I] = (Int32)CA[0];
			}
			Int32 UStart;
			// UStart is the first byte whose char differs from the byte value, and UStop is the
			// last such byte. Only that range is emitted as Table. If 0x00 to 0x7F map to
			// themselves and 0x80 differs, UStart is 0x80.
			for (UStart = 0; UStart <= 255; UStart++) if (CTA[UStart] != UStart) break;
			Int32 UStop;
			for (UStop = 255; UStop >= 0; UStop--) if (CTA[UStop] != UStop) break;
			// If no byte differs, UStart runs to 256 and UStop to -1, and an identity class is
			// written. Its ByteFromChar gives 0x5F for any char at or above 0x100.
			if ((UStart > 255) || (UStop < 0))
			{
				Console.WriteLine("  // All codes equal, no conversion table.");
				Console.WriteLine("  public static char ByteToChar(byte b)");
				Console.WriteLine("  {");
				Console.WriteLine("    return (char)b;");
				Console.WriteLine("  }");
				Console.WriteLine("  public static byte ByteFromChar(char c)");
				Console.WriteLine("  {");
				Console.WriteLine("    int n = (int)c;");
				Console.WriteLine("    if ((n & (~0xFF)) == 0) return (byte)n;");
				Console.WriteLine("    return 0x5F; // '_'");
				Console.WriteLine("  }");
				Console.WriteLine("}");
				return;
			}
			String Line = "  private const int Start = 0x" + UStart.ToString("X2") + ";";
			if (UStart > 0) Line += " // Codes from 0x00 to 0x" + (UStart - 1).ToString("X2") + " are equal.";
			Console.WriteLine(Line);
			Line = "  private const int Stop = 0x" + UStop.ToString("X2") + ";";
			if (UStop < 255) Line += " // Codes from 0x" + (UStop + 1).ToString("X2") + " to 0xFF are equal.";
			Console.WriteLine(Line);
			Char CS;
			String CSS;
			Console.WriteLine("  private static char[] Table = new char[] {");
			for (I = UStart; I <= UStop; I++)
			{
				Int32 U = CTA[I];
				CS = (Char)CTA[I];
				unicat = Char.GetUnicodeCategory(CS);
				if ((U >= 128) || (unicat == UnicodeCategory.Control)
					|| (unicat == UnicodeCategory.Format)
					|| (unicat == UnicodeCategory.LineSeparator)
					|| (unicat == UnicodeCategory.ParagraphSeparator)
					|| (unicat == UnicodeCategory.SpaceSeparator)
					|| (unicat == UnicodeCategory.EnclosingMark)
					|| (unicat == UnicodeCategory.NonSpacingMark)
					|| (unicat == UnicodeCategory.SpacingCombiningMark)
					|| (CS == '\'') || (CS == '\\')
					) CSS = "\\u" + U.ToString("X4");
				else CSS = new String(CS, 1);
				Console.WriteLine("    '" + CSS + "', // 0x" + I.ToString("X2"));
			}
			Console.WriteLine("    };");
			Console.WriteLine("  public static char ByteToChar(byte b)");
			Console.WriteLine("  {");
			Console.WriteLine("    int n = (int)b;");
			// In the emitted ByteToChar, bytes outside Start..Stop map to themselves, and bytes
			// inside the range index Table at n - Start.
			Console.WriteLine("    if (n < Start || n > Stop) return (char)n;");
			Console.WriteLine("    return Table[n - Start];");
			Console.WriteLine("  }");
			Console.WriteLine("  public static byte ByteFromChar(char c)");
			Console.WriteLine("  {");
			Console.WriteLine("    int n = (int)c;");
			// In the emitted ByteFromChar, a char below 0x100 outside Start..Stop maps directly.
			// Any other char is looked up linearly in Table, and one that is not found gives 0x5F.
			Console.WriteLine("    if ((n & (~0xFF)) == 0)");
			Console.WriteLine("    {");
			Console.WriteLine("      if (n < Start || n > Stop) return (byte)n;");
			Console.WriteLine("    }");
			Console.WriteLine("    n = Table.Length;");
			Console.WriteLine("    for (int i = 0; i < n; i++)");
			Console.WriteLine("    {");
			Console.WriteLine("      if (Table[i] == c) return (byte)(i + Start);");
			Console.WriteLine("    }");
			Console.WriteLine("    return 0x5F; // '_'");
			Console.WriteLine("  }");
			Console.WriteLine("}");
		} // End of MakeOneCodePage().


		/// <summary>
		/// Orders entries by the numeric category first and then by ordinal comparison of the
		/// decoded string, so that sorted insertion can group them and drop duplicates.
		/// </summary>
		class UnicodeClass : IComparable<UnicodeClass>
		{
			public Int32 Category;
			public String Codes;

			public int CompareTo(UnicodeClass other)
			{
				if (Category < other.Category) return -1;
				if (Category > other.Category) return 1;
				return String.CompareOrdinal(Codes, other.Codes);
			}
		} // End of UnicodeClass.

		void ShowUnicodes()
		{
			List<UnicodeClass> list = new List<UnicodeClass>(1024);
			StringBuilder sb = new StringBuilder(128);
			Byte[] BA = new Byte[1];
			Char[] CA = new Char[4];
			Int32 I, J, K;
			Encoding enc;
			Decoder dec;
			UnicodeClass oU;
			foreach (Int32 cp in CodePageList)
			{
				if (sb.Length > 0) sb.Append(", ");
				sb.Append(cp.ToString());
				enc = Encoding.GetEncoding(Ext.CodePageUse(cp));
				dec = enc.GetDecoder();
				for (J = 0; J <= 255; J++)
				{
					BA[0] = unchecked((Byte)J);
					I = dec.GetChars(BA, 0, 1, CA, 0, true);
					if (I > 0)
					{
						oU = new UnicodeClass();
						oU.Codes = new String(CA, 0, I);
						oU.Category = (Int32)Char.GetUnicodeCategory(oU.Codes, 0);
						// BinarySearch returns the bitwise complement of the insertion point when
						// the entry is absent, so K = -3 inserts at index 2 and keeps the list
						// sorted. An entry with the same category and string from another code
						// page is found and not added again.
						K = list.BinarySearch(oU);
						if (K < 0) list.Insert(~K, oU);
					}
				}
			}
			Console.WriteLine();
			// The header lists the code pages in the order the arguments gave them.
			Console.WriteLine("Combined Union of Code Pages: " + sb.ToString());
			Console.WriteLine();
			sb.Length = 0;
			UnicodeCategory unicat;
			foreach (UnicodeClass oU1 in list)
			{
				unicat = (UnicodeCategory)oU1.Category;
				if ((unicat == UnicodeCategory.Control)
					|| (unicat == UnicodeCategory.Format)
					|| (unicat == UnicodeCategory.Surrogate)
					|| (unicat == UnicodeCategory.PrivateUse)
					|| (unicat == UnicodeCategory.LineSeparator)
					|| (unicat == UnicodeCategory.ParagraphSeparator)
					|| (unicat == UnicodeCategory.SpaceSeparator)
					|| (unicat == UnicodeCategory.EnclosingMark)
					|| (unicat == UnicodeCategory.NonSpacingMark)
					|| (unicat == UnicodeCategory.SpacingCombiningMark)
					) sb.Append(' '); // Instead of the chars.
				else sb.Append(oU1.Codes);
				sb.Append("  ");
				CA = oU1.Codes.ToCharArray();
				Int32 N = CA.Length;
				for (I = 0; I < N; I++)
				{
					Int32 U = CA[I];
					if (I != 0) sb.Append(", ");
					sb.Append("0x");
					sb.Append(U.ToString("X4"));
				}
				sb.Append("  ");
				sb.Append(UnicodeCategoryShortName(unicat));
				sb.Append("  ");
				sb.Append(unicat.ToString());
				Console.WriteLine(sb.ToString());
				sb.Length = 0;
			} // End of foreach.
		} // End of ShowUnicodes().

		void StartUp()
		{
			Int32 ArgNr = 0;
			CodePageList = new List<Int32>(8);
			OptC = false;
			OptP = false;
			String ArgN;
			Int32 Len;
			EncodingInfo[] EncodingInfoList = Encoding.GetEncodings();
			Int32 CP;
			while ((ArgN = EVVETIA.Args.GetNext()) != null)
			{
				++ArgNr;
				if ((Len = ArgN.Length) > 0)
				{
					if (ArgN[0] == '/')
					{
						// An option must be exactly a slash and one letter; after the decrement,
						// Len must be 1.
						if (--Len != 1) goto ErrExit;
						switch (Char.ToUpperInvariant(ArgN[1]))
						{
						case 'C': OptC = true; break;
						case 'P': OptP = true; break;
						default: goto ErrExit;
						}
					}
					else if (Format.Int32TryParseArgOptHex(ArgN, out CP)
						&& CheckCodePage(EncodingInfoList, CP)) CodePageList.Add(CP);
						else goto ErrExit;
				}
				else goto ErrExit;
			} // End of while ((ArgN = Args.GetNext()) != null).
			CodePageList.TrimExcess();
			// At least one code page is required, so options alone are rejected.
			if (CodePageList.Count < 1) throw new UserException("Missing arguments.");
			return;
			ErrExit:
			throw new UserException("Error in argument #" + ArgNr.ToString() + " \"" + ArgN + "\".");
		}

		/// <summary>
		/// A negative number returns false, and 0 is accepted without lookup. Any other value must
		/// match an installed encoding; an unknown one throws with the code page in the message
		/// instead of returning false.
		/// </summary>
		Boolean CheckCodePage(EncodingInfo[] EncodingInfoList, Int32 CodePage)
		{
			if (CodePage < 0) return false;
			if (CodePage == 0) return true;
			foreach (EncodingInfo enc in EncodingInfoList)
			{
				if (CodePage == (Int32)enc.CodePage) return true;
			}
			throw new UserException("The code page " + CodePage.ToString()
				+ " does not exist in this system.");
		} // End of CheckCodePage().

		List<Int32> CodePageList;
		Boolean OptC;
		Boolean OptP;
	}
}
