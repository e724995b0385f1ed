/*
 * Checks that each argument after the first two is non-empty, no longer than a limit, and free of
 * characters forbidden at a chosen level. The command returns 0 when all of them pass and throws a
 * UserException naming the first bad one. The first argument is the level, 0 to 3, and the second
 * is the maximum length, 1 to 32767.
 */
using Teltavan;
using Arg = EVVETIA.Args;

namespace EVVETIA
{
	public class validarg : ICommand
	{
		// Methods.

		public int CmdExe()
		{
			int iArg = 0;
			string arg;
			
			int lenArg;
			int max = 0;
			int len = 0;
			int elev = 0;

			while ((arg = Arg.GetNext()) != null)
			{
				++iArg;

				lenArg = arg.Length;
				
				if (lenArg <= 0)
					goto errArg;
				
				if (iArg == 1)
				{
					if (Format.Int32TryParseArgOptHex(arg, out elev) == false)
						goto errArg;

					if (elev < 0)
						goto errArg;
					
					if (elev > 3)
						goto errArg;

					continue;
				}

				if (iArg == 2)
				{
					if (Format.Int32TryParseArgOptHex(arg, out max) == false)
						goto errArg;

					if (max < 1)
						goto errArg;
					
					if (max > 32767)
						goto errArg;

					continue;
				}

				if (lenArg > max)
					goto errArg;
				
				char ch;
				int i;

				for (i = 0; i < lenArg; ++i)
				{
					ch = arg[i];

					switch (ch)
					{
						case  '"':
						case  '<':
						case  '>':
						case  '|':
						goto errArg;
					}

					// Rejects codes 0..31 and 127..160 and Unicode controls and separators, but
					// lets the ASCII space pass at level 0.
					if (Chr.IsWhiteOrCtrlExS(ch))
						goto errArg;
					
					// Levels add up: level 1 adds space, & and ^, level 2 adds ( ) ; , ' and `,
					// and level 3 adds brackets, braces and @ = ! + ~.
					if (elev < 1)
						continue;

					switch (ch)
					{
						case  ' ':
						case  '&':
						case  '^':
						goto errArg;
					}
					
					if (elev < 2)
						continue;

					if ((ch == '(') || (ch == ')') || (ch == ';') || (ch == ',') || (ch == '\'') || (ch == '`'))
						goto errArg;
					
					if (elev < 3)
						continue;

					switch (ch)
					{
						case  '[':
						case  ']':
						case  '{':
						case  '}':
						goto errArg;
					}

					if ((ch == '@') || (ch == '=') || (ch == '!') || (ch == '+') || (ch == '~'))
						goto errArg;
				}
			}

			return 0;
			
			errArg:
			throw new UserException("Error in argument #" + iArg + " \"" + arg + "\".");
		}

	}
}
