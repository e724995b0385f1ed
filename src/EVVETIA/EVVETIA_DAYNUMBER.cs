using System;

namespace EVVETIA {
	public class daynumber : ICommand {
		private string ArgType;
		private string ArgValue;
		private char Delimiter;
		private bool SingleLine;

		public int CmdExe() {
			StartUp();
			Run();
			return 0;
		}

		private void Run() {
			int BaseValue = 874860574;
			DateTime Now;
			int CentYear;
			string YearStr;
			string MonthStr;
			string DayStr;
			int DayNumber;
			string DayNumberStr;
			int WeekNumber;
			string WeekNumberStr;
			int DayOfWeek;
			string DayOfWeekStr;
			string DayNameStr;
			int XDN, JDN, RDN, WIN, MJD;
			int WeekXDN;
			int YearXDN;
			string JulianDate;
			string FixedWeek;

			string[] DaysTab = new string[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };
			string ArgTypeL;
			int OptValueH;
			int OptValueM;
			int OptValueL;
			string Str;

			ArgTypeL = ArgType.ToLowerInvariant();
			switch (ArgTypeL) {
				case "local":
					Now = DateTime.Now;
					XDN = CalcXDN.XDNFromGregorianDate(Now.Year, Now.Month, Now.Day);
					break;
				case "utc":
					Now = DateTime.UtcNow;
					XDN = CalcXDN.XDNFromGregorianDate(Now.Year, Now.Month, Now.Day);
					break;
				case "date":
					if (!ParseSep3(ArgValue, '-', out CentYear, out OptValueL, out OptValueH) ||
						CentYear < -2399999 || CentYear > 2400000 ||
						OptValueL < 1 || OptValueL > 12 ||
						OptValueH < 1 || OptValueH > 100000) {
						throw new Teltavan.UserException("Invalid \"Date\" format: " + ArgValue);
					}
					XDN = CalcXDN.XDNFromGregorianDate(CentYear, OptValueL, OptValueH);
					break;
				case "julian":
					if (!ParseSep3(ArgValue, '-', out CentYear, out OptValueL, out OptValueH) ||
						CentYear < -2399949 || CentYear > 2399950 ||
						OptValueL < 1 || OptValueL > 12 ||
						OptValueH < 1 || OptValueH > 100000) {
						throw new Teltavan.UserException("Invalid \"Julian\" format: " + ArgValue);
					}
					XDN = CalcXDN.XDNFromJulianDate(CentYear, OptValueL, OptValueH);
					break;
				case "week":
					if (!ParseSep3(ArgValue, '-', out CentYear, out OptValueM, out OptValueL) ||
						CentYear < -2399999 || CentYear > 2400000 ||
						OptValueM < 1 || OptValueM > 53 ||
						OptValueL < 1 || OptValueL > 7) {
						throw new Teltavan.UserException("Invalid \"Week\" format: " + ArgValue);
					}
					XDN = CalcXDN.XDNFromGregorianDate(CentYear, 1, 4);
					XDN = (OptValueM - 1) * 7 + OptValueL - 1 + XDN - (XDN % 7);
					break;
				case "day":
					if (!ParseSep2(ArgValue, '-', out CentYear, out OptValueH) ||
						CentYear < -2399999 || CentYear > 2400000 ||
						OptValueH < 1 || OptValueH > 100000) {
						throw new Teltavan.UserException("Invalid \"Day\" format: " + ArgValue);
					}
					XDN = CalcXDN.XDNFromGregorianDate(CentYear, 1, OptValueH);
					break;
				case "xdn":
					if (!Format.Int32TryParseArgOptHex(ArgValue, out XDN) ||
						XDN < 0 || XDN > 1753163999) {
						throw new Teltavan.UserException("Invalid \"XDN\" number: " + ArgValue);
					}
					break;
				case "jdn":
					if (!Format.Int32TryParseArgOptHex(ArgValue, out JDN) ||
						JDN < -874860574 || JDN > 878303425) {
						throw new Teltavan.UserException("Invalid \"JDN\" number: " + ArgValue);
					}
					XDN = JDN + BaseValue;
					break;
				case "rdn":
					if (!Format.Int32TryParseArgOptHex(ArgValue, out RDN) ||
						RDN < -876582000 || RDN > 876581999) {
						throw new Teltavan.UserException("Invalid \"RDN\" number: " + ArgValue);
					}
					XDN = RDN + BaseValue + 1721426;
					break;
				case "win":
					if (!Format.Int32TryParseArgOptHex(ArgValue, out WIN) ||
						WIN < -877166388 || WIN > 875997611) {
						throw new Teltavan.UserException("Invalid \"WIN\" number: " + ArgValue);
					}
					XDN = WIN + BaseValue + 2305814;
					break;
				case "mjd":
					if (!Format.Int32TryParseArgOptHex(ArgValue, out MJD) ||
						MJD < -877260575 || MJD > 875903424) {
						throw new Teltavan.UserException("Invalid \"MJD\" number: " + ArgValue);
					}
					XDN = MJD + BaseValue + 2400001;
					break;
				default:
					throw new Teltavan.UserException("Unknown type: " + ArgType);
			}
			if (XDN < 0 || XDN > 1753163999) {
				throw new Teltavan.UserException("Invalid date.");
			}
			JDN = XDN - BaseValue;
			RDN = XDN - BaseValue - 1721426;
			WIN = XDN - BaseValue - 2305814;
			MJD = XDN - BaseValue - 2400001;

			DayOfWeek = XDN % 7;
			DayNameStr = DaysTab[DayOfWeek];
			DayOfWeek++;
			DayOfWeekStr = DayOfWeek.ToString("D1");
			CalcXDN.XDNToJulianDate(XDN, out CentYear, out OptValueL, out OptValueH);
			JulianDate = CentYear.ToString("D4") + "-" + OptValueL.ToString("D2") + "-" + OptValueH.ToString("D2");
			CalcXDN.XDNToGregorianDate(XDN, out CentYear, out OptValueL, out OptValueH);
			YearStr = CentYear.ToString("D4");
			MonthStr = OptValueL.ToString("D2");
			DayStr = OptValueH.ToString("D2");
			DayNumber = XDN - CalcXDN.XDNFromGregorianDate(CentYear, 1, 1) + 1;
			DayNumberStr = DayNumber.ToString("D3");
			WeekXDN = XDN - DayOfWeek + 4;
			CalcXDN.XDNToGregorianDate(WeekXDN, out CentYear, out OptValueL, out OptValueH);
			YearXDN = CalcXDN.XDNFromGregorianDate(CentYear, 1, 1);
			WeekNumber = (WeekXDN - YearXDN) / 7 + 1;
			FixedWeek = CentYear.ToString("D4");
			WeekNumberStr = WeekNumber.ToString("D2");
			if (SingleLine) {
				Str = Delimiter.ToString();
				Console.WriteLine(
					YearStr + Str +
					MonthStr + Str +
					DayStr + Str +
					FixedWeek + Str +
					WeekNumberStr + Str +
					DayOfWeekStr + Str +
					DayNumberStr + Str +
					RDN.ToString()
				);
			} else {
				Console.WriteLine("Date: " + YearStr + "-" + MonthStr + "-" + DayStr);
				Console.WriteLine("Week: " + FixedWeek + "-W" + WeekNumberStr + "-" + DayOfWeekStr + " " + DayNameStr);
				Console.WriteLine("Day: " + YearStr + "-" + DayNumberStr);
				Console.WriteLine("Julian: " + JulianDate);
				Console.WriteLine("XDN: " + XDN.ToString());
				Console.WriteLine("JDN: " + JDN.ToString());
				Console.WriteLine("RDN: " + RDN.ToString());
				Console.WriteLine("WIN: " + WIN.ToString());
				Console.WriteLine("MJD: " + MJD.ToString());
			}
		}

		private bool ParseSep3(string Str, char Sep, out int i1, out int i2, out int i3) {
			bool Neg;
			string[] StrArr;

			Neg = false;
			i1 = 0;
			i2 = 0;
			i3 = 0;
			if (string.IsNullOrEmpty(Str)) {
				return false;
			}
			if (Str[0] == '+') {
				StrArr = Str.Substring(1).Split(Sep);
			} else if (Str[0] == '-') {
				StrArr = Str.Substring(1).Split(Sep);
				Neg = true;
			} else {
				StrArr = Str.Split(Sep);
			}
			if (StrArr.Length != 3) {
				return false;
			}
			if (!Format.Int32TryParseArgOptHex(StrArr[0], out i1)) {
				return false;
			}
			if (Neg) {
				i1 = -i1;
			}
			if (!Format.Int32TryParseArgOptHex(StrArr[1], out i2)) {
				return false;
			}
			if (!Format.Int32TryParseArgOptHex(StrArr[2], out i3)) {
				return false;
			}
			return true;
		}

		private bool ParseSep2(string Str, char Sep, out int i1, out int i2) {
			bool Neg;
			string[] StrArr;

			Neg = false;
			i1 = 0;
			i2 = 0;
			if (string.IsNullOrEmpty(Str)) {
				return false;
			}
			if (Str[0] == '+') {
				StrArr = Str.Substring(1).Split(Sep);
			} else if (Str[0] == '-') {
				StrArr = Str.Substring(1).Split(Sep);
				Neg = true;
			} else {
				StrArr = Str.Split(Sep);
			}
			if (StrArr.Length != 2) {
				return false;
			}
			if (!Format.Int32TryParseArgOptHex(StrArr[0], out i1)) {
				return false;
			}
			if (Neg) {
				i1 = -i1;
			}
			if (!Format.Int32TryParseArgOptHex(StrArr[1], out i2)) {
				return false;
			}
			return true;
		}

		private void StartUp() {
			int COptCnt = 0;
			int PathArgCnt = 0;
			ArgValue = null;
			Delimiter = ' ';
			SingleLine = false;
			string cur;
			int curlen;
			char OptChr1;
			int OptValue;
			while ((cur = Args.GetNext()) != null) {
				COptCnt++;
				curlen = cur.Length;
				if (curlen <= 0) throw ArgError(COptCnt, cur);
				if (cur[0] == '/') {
					curlen -= 2;
					if (curlen < 0) throw ArgError(COptCnt, cur);
					OptChr1 = char.ToUpperInvariant(cur[1]);
					switch (OptChr1) {
						case 'C':
							if (curlen == 1 && (cur[2] < '0' || cur[2] > '9')) {
								Delimiter = cur[2];
							} else if (!(curlen == 0)) {
								if (!Format.Int32TryParseArgOptHex(cur.Substring(2), out OptValue) ||
									OptValue < 1 || OptValue > 0xffff) {
									throw ArgError(COptCnt, cur);
								}
								Delimiter = (char)OptValue;
							}
							SingleLine = true;
							continue;
						default:
							throw ArgError(COptCnt, cur);
					}
				} else {
					switch (PathArgCnt) {
						case 0:
							ArgType = cur;
							PathArgCnt++;
							break;
						case 1:
							ArgValue = cur;
							PathArgCnt++;
							break;
						default:
							throw ArgError(COptCnt, cur);
					}
					continue;
				}
			}
			if (PathArgCnt < 1) {
				throw new Teltavan.UserException("Missing arguments.");
			}
		}

		private static Teltavan.UserException ArgError(int ArgNo, string Arg) {
			return new Teltavan.UserException("Error in argument #" + ArgNo.ToString() + " \"" + Arg + "\".");
		}
	}
}
