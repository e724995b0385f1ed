namespace EVVETIA {
	public static class CalcXDN {
		private static int[] XDNMonthTab1 = new int[] { 306, 337, 0, 31, 61, 92, 122, 153, 184, 214, 245, 275 };
		private static int[] XDNMonthTab2 = new int[] { 0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335 };

		public static int XDNFromJulianDate(int year, int month, int day) {
			if (year < -2399949 || year > 2399950 || month < 1 || month > 12 || day < 1 || day > 100000) {
				return -1;
			}
			int Val = year + 2400000;
			if (month < 3) Val--;
			return day - 1 + XDNMonthTab1[month - 1] + 365 * Val + Val / 4 - 18308;
		}

		public static void XDNToJulianDate(int xdn, out int year, out int month, out int day) {
			int resY;
			int resM;
			int resD;
			int xyear;

			xyear = xdn + 18308;
			resY = xyear / 1461 * 4 - 2400000;
			xyear %= 1461;
			if (xyear >= 1095) {
				xyear += 63;
			} else if (xyear >= 730) {
				xyear += 62;
			} else if (xyear >= 365) {
				xyear += 61;
			} else {
				xyear += 60;
			}
			resY += xyear / 366;
			xyear %= 366;
			for (resM = 11; XDNMonthTab2[resM] > xyear; resM--) {
			}
			resD = xyear - XDNMonthTab2[resM];
			year = resY;
			month = resM + 1;
			day = resD + 1;
		}

		public static int XDNFromGregorianDate(int year, int month, int day) {
			if (year < -2399999 || year > 2400000 || month < 1 || month > 12 || day < 1 || day > 100000) {
				return -1;
			}
			int Val = year + 2400000;
			if (month < 3) Val--;
			return day - 1 + XDNMonthTab1[month - 1] + 365 * Val + Val / 4 - Val / 100 + Val / 400 - 306;
		}

		public static void XDNToGregorianDate(int xdn, out int year, out int month, out int day) {
			int resY;
			int resM;
			int resD;
			int xyear;

			xyear = xdn + 306;
			resY = xyear / 146097 * 400 - 2400000;
			xyear %= 146097;
			if (xyear >= 109572) {
				xyear += 3;
			} else if (xyear >= 73048) {
				xyear += 2;
			} else if (xyear >= 36524) {
				xyear += 1;
			}
			resY += xyear / 1461 * 4;
			xyear %= 1461;
			if (xyear >= 1095) {
				xyear += 63;
			} else if (xyear >= 730) {
				xyear += 62;
			} else if (xyear >= 365) {
				xyear += 61;
			} else {
				xyear += 60;
			}
			resY += xyear / 366;
			xyear %= 366;
			for (resM = 11; XDNMonthTab2[resM] > xyear; resM--) {
			}
			resD = xyear - XDNMonthTab2[resM];
			year = resY;
			month = resM + 1;
			day = resD + 1;
		}
	}
}
