using System;
using System.Globalization;
namespace Teltavan.Serial {
	public static class Parse {
		public static Int32 SerialPortName(String PortName) {
			// Converts COM123: to 123
			// Returns 0 on error
			if (PortName == null) return 0;
			String Name = PortName.ToUpperInvariant();	// Allowed format: COM123, Com123, com123
			Int32 Len = Name.Length;
			if (Len < 4) return 0;
			if (Name[Len - 1] == ':') Len--;			// Optional colon at the end
			// At most nine digits remain, so the parse below cannot overflow Int32.
			if (Len < 4 || Len > 3 + 9) return 0;
			if (Name[0] != 'C' || Name[1] != 'O' || Name[2] != 'M') return 0;
			for (Int32 i = 3; i < Len; i++) {
				Int32 ch = Name[i];
				// Only ASCII digits pass. "COM0" returns 0, the same as an error.
				if (ch < 48 || ch > 57) return 0;
			}
			Int32 Num = 0;
			if (!Int32.TryParse(Name.Substring(3, Len - 3), NumberStyles.None, CultureInfo.InvariantCulture, out Num)) return 0;
			return Num;
		}
	}
}
