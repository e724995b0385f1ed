/*
 * Turns argument text into values: a culture from a name or a one-character marker, integers from
 * decimal or 0x-prefixed hex text, comma-separated byte lists, and an encoding given as a name or
 * a code page. Each number parser trims with Teltavan.Str.WCTrim, strips an optional 0x or 0X and
 * parses with the invariant culture, so results do not depend on the current culture.
 * HexByteArrayToString writes the same comma-and-0x form that ByteArrayTryParseArgOptHex reads
 * back.
 */
namespace EVVETIA {
    using Teltavan;
    using Teltavan.File;
    using System;
    using System.Globalization;
    using System.Text;

    public static class Format {
        /// <summary>
        /// Null, empty or "-" picks the invariant culture, "." picks EVVETIA.DefaultCulture and "!"
        /// the installed UI culture, each cloned so the caller gets a writable copy. Any other name
        /// is built with useUserOverride false, so user settings on the machine do not alter it,
        /// and an unknown name makes the constructor throw.
        /// </summary>
        public static CultureInfo CreateCulture(string Name) {
            if (string.IsNullOrEmpty(Name) || (Name == "-")) {
                return (CultureInfo) CultureInfo.InvariantCulture.Clone();
            }
            if (Name == ".") {
                return (CultureInfo) EVVETIA.DefaultCulture.Clone();
            }
            if (Name == "!") {
                return (CultureInfo) CultureInfo.InstalledUICulture.Clone();
            }
            return new CultureInfo(Name, false);
        }

        public static bool ByteTryParseArgOptHex(string s, out byte result) {
            // Decimal text may have no sign. Hex needs more than two characters, so a bare "0x"
            // stays as is and fails. s must not be null, since its Length is read after trimming.
            NumberStyles styles = NumberStyles.None;
            s = Teltavan.Str.WCTrim(s);
            if (((s.Length > 2) && (s[0] == '0')) && ((s[1] == 'x') || (s[1] == 'X'))) {
                s = s.Substring(2);
                styles = NumberStyles.AllowHexSpecifier;
            }
            return byte.TryParse(s, styles, CultureInfo.InvariantCulture, out result);
        }

        public static bool Int32TryParseArgOptHex(string s, out int result) {
            // A sign is allowed only in decimal; hex text is read as raw two's complement bits, so
            // "0xFFFFFFFF" yields -1 and "0x-1" fails.
            NumberStyles styles = NumberStyles.AllowLeadingSign;
            s = Teltavan.Str.WCTrim(s);
            if (((s.Length > 2) && (s[0] == '0')) && ((s[1] == 'x') || (s[1] == 'X'))) {
                s = s.Substring(2);
                styles = NumberStyles.AllowHexSpecifier;
            }
            return int.TryParse(s, styles, CultureInfo.InvariantCulture, out result);
        }

        public static bool UInt32TryParseArgOptHex(string s, out uint result) {
            NumberStyles styles = NumberStyles.None;
            s = Teltavan.Str.WCTrim(s);
            if (((s.Length > 2) && (s[0] == '0')) && ((s[1] == 'x') || (s[1] == 'X'))) {
                s = s.Substring(2);
                styles = NumberStyles.AllowHexSpecifier;
            }
            return uint.TryParse(s, styles, CultureInfo.InvariantCulture, out result);
        }

        public static bool Int64TryParseArgOptHex(string s, out long result) {
            NumberStyles styles = NumberStyles.AllowLeadingSign;
            s = Teltavan.Str.WCTrim(s);
            if (((s.Length > 2) && (s[0] == '0')) && ((s[1] == 'x') || (s[1] == 'X'))) {
                s = s.Substring(2);
                styles = NumberStyles.AllowHexSpecifier;
            }
            return long.TryParse(s, styles, CultureInfo.InvariantCulture, out result);
        }

        public static byte[] ByteArrayTryParseArgOptHex(string str) {
            // Every part must parse or the whole result is null: "0x10,32" gives {0x10, 0x20},
            // while an empty string or "1,,2" has an empty part and gives null.
            string[] parts = str.Split(',');
            byte[] bytes = new byte[parts.Length];
            int index = 0;
            foreach(string part in parts) {
                if(!ByteTryParseArgOptHex(part, out bytes[index++])) {
                    return null;
                }
            }
            return bytes;
        }

        public static string HexByteArrayToString(byte[] ba) {
            // Each byte becomes 0x plus two uppercase hex digits, joined by commas: {10, 255}
            // gives "0x0A,0xFF", and an empty array gives an empty string.
            StringBuilder builder = new StringBuilder(0x80);
            bool first = true;
            foreach(byte b in ba) {
                if(first) {
                    first = false;
                } else {
                    builder.Append(',');
                }
                builder.Append("0x");
                builder.Append(b.ToString("X2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// Names match case-insensitively: ANSI and OEM set only Page, the UTF names set only Code.
        /// Other text is read as a number: unparsable or negative input returns false, 0 returns
        /// true with Code None and Page 0, and a positive page must match an installed encoding or
        /// a UserException is thrown. So "0x4E4" gives Page 1252, accepted only if
        /// Encoding.GetEncodings lists it.
        /// </summary>
        public static bool ParseBomCode(string Argument, out Txt.BomCode Code, out int Page) {
            Code = Txt.BomCode.None;
            Page = 0;
            switch(Argument.ToUpperInvariant()) {
                case "ANSI":
                    Page = Ext.SystemANSICodePage;
                    return true;

                case "OEM":
                    Page = Ext.SystemOEMCodePage;
                    return true;

                case "UTF8":
                    Code = Txt.BomCode.UTF8;
                    return true;

                case "UTF16LE":
                    Code = Txt.BomCode.UTF16LE;
                    return true;

                case "UTF16BE":
                    Code = Txt.BomCode.UTF16BE;
                    return true;

                case "UTF32LE":
                    Code = Txt.BomCode.UTF32LE;
                    return true;

                case "UTF32BE":
                    Code = Txt.BomCode.UTF32BE;
                    return true;
            }
            if(!Int32TryParseArgOptHex(Argument, out Page)) {
                return false;
            }
            if(Page < 0) {
                return false;
            }
            if(Page == 0) {
                return true;
            }
            foreach(EncodingInfo encoding in Encoding.GetEncodings()) {
                if(Page == encoding.CodePage) {
                    return true;
                }
            }

            throw new Teltavan.UserException("The code page " + Page + " does not exist in this system.");
        }
    }
}
