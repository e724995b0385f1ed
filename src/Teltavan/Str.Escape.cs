namespace Teltavan {
    using System;
    using System.Globalization;
    using System.Text;

    // Escape syntax: the escape character and two hex digits for a character up to 0xFF,
    // or the escape character, 'u' and four hex digits above it (EscChar + "22" for '"').
    // With DoubleEscChar the escape character itself stands doubled ("^^" for '^').
    public static partial class Str {
        public static string StringEscape(string s, Chr.IsCharTypeDelegate IsEscapeMethod, char EscChar, bool DoubleEscChar) {
            if (string.IsNullOrEmpty(s)) {
                return s;
            }
            // The extra 16 gives room for a few escapes before the builder has to grow.
            StringBuilder builder = new StringBuilder(s.Length + 16);
            foreach (char ch in s) {
                if ((ch == EscChar) && DoubleEscChar) {
                    builder.Append(EscChar).Append(EscChar);
                } else if ((ch == EscChar) || IsEscapeMethod(ch)) {
                    builder.Append(EscChar);
                    if (ch <= '\x00ff') {
                        builder.Append(((int) ch).ToString("X2", CultureInfo.InvariantCulture));
                    } else {
                        builder.Append('u').Append(((int) ch).ToString("X4", CultureInfo.InvariantCulture));
                    }
                } else {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        public static string StringUnescape(string s, char EscChar, bool DoubleEscChar) {
            // When no EscChar is present, the same instance is returned without copying.
            if (string.IsNullOrEmpty(s) || (s.IndexOf(EscChar) < 0)) {
                return s;
            }
            StringBuilder builder = new StringBuilder(s.Length);
            int length = s.Length;
            int i = 0;
            while (i < length) {
                char ch = s[i];
                if (ch == EscChar) {
                    int code;
                    // The doubled form is tested first, so with DoubleEscChar set "^^" always
                    // yields a single '^'.
                    if ((DoubleEscChar && ((i + 1) < length)) && (s[i + 1] == EscChar)) {
                        builder.Append(EscChar);
                        i += 2;
                        continue;
                    }
                    // Needs 'u' or 'U' and four hex digits at i+2..i+5, so i+5 must be in range.
                    // If the digits do not parse, the two-digit form is tried next.
                    if (((i + 5) < length) && ((s[i + 1] == 'u') || (s[i + 1] == 'U')) && int.TryParse(s.Substring(i + 2, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) {
                        builder.Append((char) code);
                        i += 6;
                        continue;
                    }
                    // An escape character with no valid form after it, such as one at the end of
                    // the string, falls through and is copied literally.
                    if (((i + 2) < length) && int.TryParse(s.Substring(i + 1, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) {
                        builder.Append((char) code);
                        i += 3;
                        continue;
                    }
                }
                builder.Append(ch);
                i++;
            }
            return builder.ToString();
        }
    }
}
