// get.cs
//
// 29jan23

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Media;
using System.Threading;

namespace EVVETIA
{
	/// <summary>
	/// Waits for a key and returns the 1-based position of that key in the key list given on the
	/// command line. Option /E makes it return 254 after a timeout, and /B makes it beep at an
	/// interval. Option /T instead prints an argument that would match the pressed key, and then
	/// returns 255.
	/// </summary>
	public class get : ICommand
	{
		bool	TestKey;
		int		NumKey;
		/// <summary>
		/// Both time values are in Stopwatch ticks, and 0 disables them.
		/// </summary>
		long	TickBeepTime;
		long	TickExitTime;
		List<int> KeyList;

		public int CmdExe()
		{
			EVVETIA.PowerStateNormal();
			StartUp();

			if (TestKey)
			{
				Test();
				return 255;
			}

			Keyb.Flush();
			return Get();
		}

		void StartUp()
		{
		int		ArgIndex, ArgCount, X, V;
		string	Arg;
		char	C;

			ArgIndex	= 0;
			ArgCount	= 0;
			TestKey		= false;
			NumKey		= 0;
			TickBeepTime = 0;
			TickExitTime = 0;
			KeyList		= new List<int>(32);

			while ((Arg = Args.GetNext()) != null)
			{
				ArgIndex++;

				X = Arg.Length;
				if (X <= 0)
					goto ArgError;
				if (Arg[0] == '/')
				{
					// X becomes the length after the slash and option letter, so a bare "/" goes
					// to the error.
					X -= 2;
					if (X < 0)
						goto ArgError;

					C = Char.ToUpperInvariant(Arg[1]);
					switch (C)
					{
						case 'B':
							if (!Format.Int32TryParseArgOptHex(Arg.Substring(2), out V))
								goto ArgError;
							if (V < 0 || V > 3600)
								goto ArgError;
							// Seconds from 0 to 3600 are converted to ticks. For example, /B5
							// gives 5 times Stopwatch.Frequency.
							TickBeepTime = Convert.ToInt64(V) * Stopwatch.Frequency;
							continue;
						case 'E':
							if (!Format.Int32TryParseArgOptHex(Arg.Substring(2), out V))
								goto ArgError;
							if (V < 0 || V > 3600)
								goto ArgError;
							TickExitTime = Convert.ToInt64(V) * Stopwatch.Frequency;
							continue;
						case 'T':
							// /T takes no value, so "/T1" is rejected.
							if (X > 0)
								goto ArgError;
							TestKey = true;
							continue;
					}
					goto ArgError;
				}

				// Only one key-list argument is accepted.
				if (ArgCount != 0)
					goto ArgError;
				if (!CharsToKeyList(Arg))
					goto ArgError;
				ArgCount++;
				continue;
ArgError:
				throw new Teltavan.UserException("Error in argument #" + ArgIndex + " \"" + Arg + "\".");
			}
			KeyList.TrimExcess();
			NumKey = KeyList.Count;
			// A key list is required unless test mode is on.
			if (TestKey || NumKey > 0)
				return;
			throw new Teltavan.UserException("Missing arguments.");
		}

		int Get()
		{
		long	TickNow, TickLastBeep, TickBegin;
		int		I;
		int		R;

			TickNow = TickLastBeep = TickBegin = Stopwatch.GetTimestamp();

			for (;;)
			{
				// The loop polls continuously and yields with Sleep(0). A key value of 0 is
				// treated as no key.
				Thread.Sleep(0);
				R = Keyb.GetAsInt();

				if (R != 0)
				{
					// An exact match wins first, and the earliest duplicate is chosen.
					for (I = 0; I < NumKey; I++)
					{
						if (KeyList[I] == R)
							return (I + 1);
					}

					// An entry of 0 (from \O) acts as a catch-all, but only after every exact
					// match has failed. For example, "YN\O" returns 1 for Y, 2 for N and 3 for any
					// other key.
					for (I = 0; I < NumKey; I++)
					{
						if (KeyList[I] == 0)
							return (I + 1);
					}
				}

				// The clock is read only when a timer is set.
				if (TickBeepTime > 0 || TickExitTime > 0)
				{
					TickNow = Stopwatch.GetTimestamp();

					if (TickExitTime > 0)
					{
						if ((TickNow - TickBegin) > TickExitTime)
							return 254;
					}

					if (TickBeepTime > 0)
					{
						// The beep repeats each interval, measured from the start or from the
						// previous beep.
						if ((TickNow - TickLastBeep) > TickBeepTime)
						{
							TickLastBeep = TickNow;
							SystemSounds.Asterisk.Play();
						}
					}
				}
			}
		}

		void Test()
		{
		int		R;
		char	C;
		string	Str;

			do
			{
				Thread.Sleep(0);
				R = Keyb.GetAsInt();
			}
			while (R == 0);

			// Positive values are character codes. Negative values carry a byte encoded as -1
			// minus the byte, matching the \x form in CharsToKeyList.
			if (R > 0)
			{
				Str = "\\u" + R.ToString("X4");
				switch (R)
				{
					case 0x07:
						Str = "\\a";
						break;
					case 0x08:
						Str = "\\b";
						break;
					case 0x09:
						Str = "\\t";
						break;
					// These escapes mirror CharsToKeyList, where \V gives 0x0A and \N gives 0x0D.
					case 0x0A:
						Str = "\\v";
						break;
					case 0x0C:
						Str = "\\f";
						break;
					case 0x0D:
						Str = "\\n";
						break;
					case 0x1B:
						Str = "\\e";
						break;
					case 0x22:
					case 0x25:
					case 0x26:
					case 0x2F:
					case 0x3C:
					case 0x3E:
					case 0x5E:
						break;
					case 0x5C:
						Str = @"\\";
						break;
					default:
						if (R < 32 || R > 126)
							break;
						C = Convert.ToChar(R);
						Str = C.ToString();
						break;
				}
			}
			else
			{
				// This undoes the encoding. For example, -66 becomes 65 and prints as \x41.
				R = (-1) - R;
				Str = "\\x" + R.ToString("X2");
			}

			Console.WriteLine("evvetia get \"" + Str + "\"");
		}

		bool CharsToKeyList(string argp)
		{
		int		I, L, V;
		char	C;

			L = argp.Length;
			I = 0;

			while (I < L)
			{
				// The key list is stored uppercased, so "y" is stored as 0x59.
				C = Char.ToUpperInvariant(argp[I]);
				I++;
				V = C;
				if (C == '\\')
				{
					if (I >= L)
						return false;
					C = Char.ToUpperInvariant(argp[I]);
					I++;
					V = C;
					switch (C)
					{
						// An unlisted escaped character stands for itself. For example, "\\" gives
						// 0x5C.
						default:
							break;
						case 'N':
						case 'R':
							V = 0x0D;
							break;
						case 'T':
							V = 0x09;
							break;
						case 'V':
							V = 0x0A;
							break;
						case 'B':
							V = 0x08;
							break;
						case 'F':
							V = 0x0C;
							break;
						case 'A':
							V = 0x07;
							break;
						case 'E':
							V = 0x1B;
							break;
						// These letters also stand for themselves, in uppercase.
						case 'C':
						case 'D':
						case 'P':
						case 'Q':
						case 'S':
						case 'W':
							break;
						// \O stores 0, which Get treats as the catch-all.
						case 'O':
							V = 0x00;
							break;
						case 'X':
							if (I >= L)
								return false;
							C = Char.ToUpperInvariant(argp[I]);
							I++;
							if (C >= '0' && C <= '9')
								V = C - '0';
							else
							if (C >= 'A' && C <= 'F')
								V = C - 'A' + 10;
							else
								return false;
							V <<= 4;
							if (I >= L)
								return false;
							C = Char.ToUpperInvariant(argp[I]);
							I++;
							if (C >= '0' && C <= '9')
								V |= C - '0';
							else
							if (C >= 'A' && C <= 'F')
								V |= C - 'A' + 10;
							else
								return false;
							// \x00 is rejected, since a zero value would not be stored as a
							// negative code.
							if (V <= 0)
								return false;
							V = (-1) - V;
							break;
						case 'U':
							if (I >= L)
								return false;
							C = Char.ToUpperInvariant(argp[I]);
							I++;
							if (C >= '0' && C <= '9')
								V = C - '0';
							else
							if (C >= 'A' && C <= 'F')
								V = C - 'A' + 10;
							else
								return false;
							V <<= 4;
							if (I >= L)
								return false;
							C = Char.ToUpperInvariant(argp[I]);
							I++;
							if (C >= '0' && C <= '9')
								V |= C - '0';
							else
							if (C >= 'A' && C <= 'F')
								V |= C - 'A' + 10;
							else
								return false;
							V <<= 4;
							if (I >= L)
								return false;
							C = Char.ToUpperInvariant(argp[I]);
							I++;
							if (C >= '0' && C <= '9')
								V |= C - '0';
							else
							if (C >= 'A' && C <= 'F')
								V |= C - 'A' + 10;
							else
								return false;
							V <<= 4;
							if (I >= L)
								return false;
							C = Char.ToUpperInvariant(argp[I]);
							I++;
							if (C >= '0' && C <= '9')
								V |= C - '0';
							else
							if (C >= 'A' && C <= 'F')
								V |= C - 'A' + 10;
							else
								return false;
							if (V <= 0)
								return false;
							break;
					}
				}
				KeyList.Add(V);
			}
			return true;
		}

	}
}
