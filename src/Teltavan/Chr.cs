using System.Globalization;

namespace Teltavan
{
	/// <summary>
	/// Character class tests. Below 256 fixed ranges decide; above that the Unicode category
	/// decides.
	/// </summary>
	public static class Chr
	{
		#region Definitions

		/// <summary>
		/// Method that tests a character for a type.
		/// </summary>
		public delegate bool IsCharTypeDelegate(char c);

		/// <summary>
		/// Determines if character is an ASCII control character (0..31, 127), excluding tab.
		/// </summary>
		public static bool IsAnsiWhiteOrCtrlExST(char c)
		{
			uint uc = (uint)c;
			return (c != '\t') && ((uc < 32) || (uc == 127));
		}

		/// <summary>
		/// Determines if character is an ASCII control character (0..31, 127), excluding space.
		/// </summary>
		public static bool IsAnsiWhiteOrCtrlExS(char c)
		{
			uint uc = (uint)c;
			return ((uc < 32) || (uc == 127));
		}

		/// <summary>
		/// Determines if character is a white space or a control character.  Below 256: 0..32, 127..160.
		/// </summary>
		public static bool IsWhiteOrCtrl(char c)
		{
			// 127..160 covers DEL, the C1 controls and the no-break space. Format characters are
			// not counted.
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc <= 32) || ((uc >= 127) && (uc <= 160));			//0..32, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator));
		}

		/// <summary>
		/// Determines if character is a white space or a control character, excluding space.  Below 256: 0..31, 127..160.
		/// </summary>
		public static bool IsWhiteOrCtrlExS(char c)
		{
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc < 32) || ((uc >= 127) && (uc <= 160));    //0..31, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator));
		}

		/// <summary>
		/// Determines if character is a white space or a control character, excluding space and tab.  Below 256: 0..8, 10..31, 127..160.
		/// </summary>
		public static bool IsWhiteOrCtrlExST(char c)
		{
			// Tab is excluded only on the fast path; above 255 the categories match IsWhiteOrCtrl.
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc != 9) && ((uc < 32) || ((uc >= 127) && (uc <= 160)));    // 0..8, 10..31, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator));
		}

		/// <summary>
		/// Determines if character is a white space, a control, a format, a private or a mark character.
		/// </summary>
		public static bool IsWhiteOrOther(char c)
		{
			// Format, private and mark categories are tested only above 255; below that only white
			// and control count, so the soft hyphen (173) returns false.
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc <= 32) || ((uc >= 127) && (uc <= 160));			//0..32, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.Format)
				 || (ucat == UnicodeCategory.Surrogate)
				 || (ucat == UnicodeCategory.PrivateUse)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator)
				 || (ucat == UnicodeCategory.EnclosingMark)
				 || (ucat == UnicodeCategory.NonSpacingMark)
				 || (ucat == UnicodeCategory.SpacingCombiningMark));
		}

		/// <summary>
		/// Determines if character is a white space, a control, a format, a private or a mark character, excluding space.
		/// </summary>
		public static bool IsWhiteOrOtherExS(char c)
		{
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc < 32) || ((uc >= 127) && (uc <= 160));					//0..31, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.Format)
				 || (ucat == UnicodeCategory.Surrogate)
				 || (ucat == UnicodeCategory.PrivateUse)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator)
				 || (ucat == UnicodeCategory.EnclosingMark)
				 || (ucat == UnicodeCategory.NonSpacingMark)
				 || (ucat == UnicodeCategory.SpacingCombiningMark));
		}

		/// <summary>
		/// Determines if character is a white space, a control, a format, a private or a mark character, excluding line feed.
		/// </summary>
		public static bool IsWhiteOrOtherExN(char c)
		{
			// Line feed is below 256, so the category test never sees it.
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc != 10) && ((uc <= 32) || ((uc >= 127) && (uc <= 160)));		//0..9, 11..32, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.Format)
				 || (ucat == UnicodeCategory.Surrogate)
				 || (ucat == UnicodeCategory.PrivateUse)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator)
				 || (ucat == UnicodeCategory.EnclosingMark)
				 || (ucat == UnicodeCategory.NonSpacingMark)
				 || (ucat == UnicodeCategory.SpacingCombiningMark));
		}

		/// <summary>
		/// Determines if character is a white space, a control, a format, a private or a mark character, excluding space and line feed.
		/// </summary>
		public static bool IsWhiteOrOtherExSN(char c)
		{
			uint uc = (uint)c;
			if (uc <= 255)
				return (uc != 10) && ((uc < 32) || ((uc >= 127) && (uc <= 160)));		//0..9, 11..31, 127..160
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.Format)
				 || (ucat == UnicodeCategory.Surrogate)
				 || (ucat == UnicodeCategory.PrivateUse)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator)
				 || (ucat == UnicodeCategory.EnclosingMark)
				 || (ucat == UnicodeCategory.NonSpacingMark)
				 || (ucat == UnicodeCategory.SpacingCombiningMark));
		}

		/// <summary>
		/// Determines if character is not an ASCII digit.
		/// </summary>
		public static bool IsNotAsciiDigit(char c)
		{
			uint uc = (uint)c;
			return (uc < 48) || (uc > 57);	// '0' <= uc && uc <= '9'
		}

		/// <summary>
		/// Determines if character is not allowed in an ASCII label.
		/// Allowed underscore or alphanumeric ASCII character.
		/// </summary>
		public static bool IsNotAsciiLabel(char c)
		{
			uint uc = (uint)c;
			// && binds tighter than ||, so this rejects below '0', 58..64, 91..96 except '_' (95),
			// and above 'z'. E.g. '`' (96) is rejected, '_' is allowed.
			return (uc < (uint)48) || (uc > (uint)57) && (uc < (uint)65) || (uc > (uint)90) && (uc != (uint)95) && (uc < (uint)97) || (uc > (uint)122);
			// '0' <= uc && uc <= '9' || 'A' <= uc && uc <= 'Z' || uc == '_' || 'a' <= uc && uc <= 'z'
		}

		/// <summary>
		/// Determines if character is not allowed in a Unicode label.
		/// Allowed underscore or Unicode label.
		/// </summary>
		public static bool IsNotUnicodeLabel(char c)
		{
			// Faster with Ascii first.
			uint uc = (uint)c;

			// ASCII uses the same test as IsNotAsciiLabel. From 128 on, letters, digits, modifier
			// letters and connector punctuation of any script pass, e.g. 'é' (233); the no-break
			// space (160) does not.
			if (uc <= (uint)127)
				return (uc < (uint)48) || (uc > (uint)57) && (uc < (uint)65) || (uc > (uint)90) && (uc != (uint)95) && (uc < (uint)97) || (uc > (uint)122);
				// '0' <= uc && uc <= '9' || 'A' <= uc && uc <= 'Z' || uc == '_' || 'a' <= uc && uc <= 'z'

			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);

			return (ucat != UnicodeCategory.LowercaseLetter)
				&& (ucat != UnicodeCategory.UppercaseLetter)
				&& (ucat != UnicodeCategory.TitlecaseLetter)
				&& (ucat != UnicodeCategory.OtherLetter)
				&& (ucat != UnicodeCategory.DecimalDigitNumber)
				&& (ucat != UnicodeCategory.ConnectorPunctuation)
				&& (ucat != UnicodeCategory.ModifierLetter);
		}

		/// <summary>
		/// Determines if character is an alternative new line character.
		/// </summary>
		public static bool IsAltNewLineChr(char c)
		{
			uint uc = (uint)c;
			// Line feed (10) is not in this set.
			return (uc == (uint)12) || (uc == (uint)13) || (uc == (uint)8232) || (uc == (uint)8233);
			// 12 form feed, 13 carriage return, 8232 line separator, 8233 paragraph separator.
		}

		/// <summary>
		/// Determines if character is to be written with escape character ^.  Caret '^', quotation mark '"', white space and control.
		/// </summary>
		public static bool IsEscapeCaret(char c)
		{
			uint uc = (uint)c;
			
			// Unlike IsEscapeCaretExS, space is escaped here.
			if (uc <= 255)
				return (uc <= 32) || (uc >= 127) && (uc <= 160) || (c == '"') || (c == '^');
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator));
		}

		/// <summary>
		/// Determines if character is to be written with escape character ^.  Caret '^', quotation mark '"', white space and control, excluding space.
		/// </summary>
		public static bool IsEscapeCaretExS(char c)
		{
			uint uc = (uint)c;
			
			if (uc <= 255)
				return (uc < 32) || (uc >= 127) && (uc <= 160) || (c == '"') || (c == '^');	//0..31,127..160,if '"' '^'
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator));
		}

		/// <summary>
		/// Determines if character is to be written with escape character #.  Number sign '#', quotation mark '"', white space and control, excluding space.
		/// </summary>
		public static bool IsEscapeNumberSignExS(char c)
		{
			uint uc = (uint)c;
			
			if (uc <= 255)
				return (uc < 32) || (uc >= 127) && (uc <= 160) || (c == '"') || (c == '#');	//0..31,127..160,if '"' '#'
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator));
		}

		/// <summary>
		/// Determines if character in a file name is to be escaped with '#', including path separators.
		/// Uses Unicode letters in filenames, but not Ascii punctuations.
		/// </summary>
		public static bool IsEscapeNumberSignName(char c)
		{
			// Everything from 0 to 32 and 127 to 160 is escaped, as are the listed ASCII
			// punctuations; other characters up to 255, accented letters included, pass. Above 255
			// the categories of IsWhiteOrOther are escaped.
			uint uc = (uint)c;

			if (uc <= 255)
			{
				if (uc <= 32)
					return true;			// <= 32   control and space
				
				if ((uc < 127) || (uc > 160))
				{
					switch (c)
					{
						case '#':
						case '\\':
						return true;

						case '/':
						case ':':
						return true;

						case '"':
						case '<':
						case '>':
						case '|':
						return true;

						case '*':
						case '?':
						return true;

						// Every '.' and ',' is escaped, not only the names '.' and '..'.
						case '.':             // '.' '..'
						case ',':             // ','
						return true;
					}
				}
				else	// 127..160 not used on Ansi
					return true;              // 127..160 not used on Ansi, but maybe on OEM
				
				return false;
			}
			
			UnicodeCategory ucat = CharUnicodeInfo.GetUnicodeCategory(c);
			
			return ((ucat == UnicodeCategory.Control)
				 || (ucat == UnicodeCategory.Format)
				 || (ucat == UnicodeCategory.Surrogate)
				 || (ucat == UnicodeCategory.PrivateUse)
				 || (ucat == UnicodeCategory.LineSeparator)
				 || (ucat == UnicodeCategory.ParagraphSeparator)
				 || (ucat == UnicodeCategory.SpaceSeparator)
				 || (ucat == UnicodeCategory.EnclosingMark)
				 || (ucat == UnicodeCategory.NonSpacingMark)
				 || (ucat == UnicodeCategory.SpacingCombiningMark));
		}
	}
	#endregion Definitions
}
