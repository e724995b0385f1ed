/*
 * Splits a command line into arguments one at a time, keeping a cursor into the stored string.
 * Each GetNext call also skips the white space after its token, so IsMore is true only while
 * another argument remains, and GetToEnd can return the unparsed rest verbatim.
 */
using System;
using System.Text;

namespace Teltavan
{
	public class CmdLineArgs
	{
		// Variables.

		private string _CmdLine;
		private int    PosNext;
		private int    PosEnd;

		private StringBuilder StringBuild;

		public string CommandLine {get {return _CmdLine;}}
		
		public const int MaxLengthCmdLine = 32767;

		// Construct/Destruct.

		public CmdLineArgs() : this(Environment.CommandLine)
		{
		}

		public CmdLineArgs(string CommandLine)
		{
			_CmdLine = CommandLine;
			PosNext = 0;
			PosEnd = _CmdLine.Length;

			if (PosEnd > MaxLengthCmdLine)
				throw new UserException("Too long command line.");
			
			// Leading white space is skipped, so a line of only blanks yields no arguments.
			while ((PosNext < PosEnd) && Chr.IsWhiteOrCtrl(_CmdLine[PosNext]))
				++PosNext;

			StringBuild = new StringBuilder(128);
		}

		// Methods to get argument(s).

		public string GetToEnd()
		{
			if (PosNext >= PosEnd)
				return String.Empty; // No more characters.
			
			// The rest is returned with its quotation marks untouched, and GetNext then returns
			// null.
			int first = PosNext;
			PosNext = PosEnd;

			return _CmdLine.Substring(first);
		}

		public string GetNext()
		{
			if (PosNext >= PosEnd)
				return null; // No more characters.
			
			bool start = false; // Start quotation mark found.
			StringBuild.Length = 0;

			do // PosNext < PosEnd.
			{
				// Quotation marks toggle quoting and are dropped, even mid-token, so a"b c"d
				// yields ab cd. Each white-space or control char inside quotes becomes one space,
				// and "" yields an empty argument.
				char c = _CmdLine[PosNext++];
				
				// Quotation mark.
				if (c == '"')
					start = !start;
				else if (Chr.IsWhiteOrCtrl(c))
				{
					if (!start)
						break;  // White space.
						
					StringBuild.Append(' ');
				}
				else
					StringBuild.Append(c);
			} while (PosNext < PosEnd);

			// Throws rather than returning a partial argument when the line ends inside quotes.
			if (start)
				throw new UserException("Missing ending quotation mark on the command line.");
			
			while ((PosNext < PosEnd) && Chr.IsWhiteOrCtrl(_CmdLine[PosNext]))
				++PosNext;

			return StringBuild.ToString();
		}

		public bool IsMore()
		{
			return (PosNext < PosEnd);
		}
	}
}
