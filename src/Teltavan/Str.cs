/*
 * String helpers: trimming and searching with Chr predicates, HTML encoding, replacing or removing
 * characters chosen by a delegate, and splitting, checking and repairing file names and paths.
 * Several helpers return the input instance when nothing changes and only allocate at the first
 * character needing work. The unsafe helpers pin the source and a char buffer as long as the
 * input, enough because their output is never longer. GenericOrdinal pairs a key with a value and
 * orders by key alone, for sorted lists kept with BinaryInsert.
 */
namespace Teltavan {
    using System;
    using System.Collections.Generic;
    using System.Text;

    public static partial class Str {
        public static string WCTrimStart(string s) {
            return WCTrim(s, true, false);
        }

        public static string WCTrimEnd(string s) {
            return WCTrim(s, false, true);
        }

        public static string WCTrim(string s) {
            return WCTrim(s, true, true);
        }

        /// <summary>
        /// Trims characters Chr.IsWhiteOrCtrl accepts from the chosen sides. Null gives null, empty
        /// or untouched input comes back as the same instance, and input trimmed away entirely
        /// gives string.Empty.
        /// </summary>
        public static string WCTrim(string s, bool TrimStart, bool TrimEnd) {
            if (s == null) {
                return null;
            }
            int len = s.Length;
            if (len <= 0) {
                return s;
            }
            int startIndex = 0;
            int end = len - 1;
            if (TrimStart) {
                while (Chr.IsWhiteOrCtrl(s[startIndex])) {
                    if (++startIndex >= len) {
                        return string.Empty;
                    }
                }
            }
            if (TrimEnd) {
                while (Chr.IsWhiteOrCtrl(s[end])) {
                    if (--end < 0) {
                        return string.Empty;
                    }
                }
            }
            // end becomes exclusive here: for " ab ", startIndex 1 and end 2 give Substring(1, 2)
            // = "ab".
            end++;
            if ((startIndex == 0) && (end == len)) {
                return s;
            }
            return s.Substring(startIndex, end - startIndex);
        }

        /// <summary>
        /// Index of the first character Chr.IsWhiteOrCtrl accepts; -1 for null or empty, the length
        /// when none: "ab c" gives 2.
        /// </summary>
        public static int WCFirstPos(string s) {
            if (s == null) {
                return -1;
            }
            int length = s.Length;
            if (length == 0) {
                return -1;
            }
            for (int i = 0; i < length; i++) {
                if (Chr.IsWhiteOrCtrl(s[i])) {
                    return i;
                }
            }
            return length;
        }

        /// <summary>
        /// True only when no character satisfies the predicate, which is how IsValidString uses it;
        /// null and empty give true since the loop runs zero times.
        /// </summary>
        public static bool StringHasCharType(string s, Chr.IsCharTypeDelegate IsCharTypeMethod) {
            int length = (s == null) ? -1 : s.Length;
            for (int i = 0; i < length; i++) {
                if (IsCharTypeMethod(s[i])) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when every character satisfies the predicate; null and empty also give true.
        /// </summary>
        public static bool StringHasNotCharType(string s, Chr.IsCharTypeDelegate IsCharTypeMethod) {
            int length = (s == null) ? -1 : s.Length;
            for (int i = 0; i < length; i++) {
                if (!IsCharTypeMethod(s[i])) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// i is the index of the first match the caller found. The i earlier characters are copied,
        /// replace is written there when DoReplace is set, that character is skipped, and the rest
        /// are copied with later matches replaced or dropped. Removing digits from "a1b2" with i =
        /// 1 copies "a", skips "1", keeps "b", drops "2": "ab".
        /// </summary>
        private static unsafe string StringCharTypeSub(string s, Chr.IsCharTypeDelegate IsCharTypeMethod, char replace, bool DoReplace, int len, int i) {
            char[] buffer = new char[len];
            fixed (char* pStr = s) {
                fixed (char* pBuffer = buffer) {
                    char* pSrc = pStr;
                    char* pSrcLast = pStr + len;
                    char* pDst = pBuffer;
                    while (i-- > 0) {
                        *pDst++ = *pSrc++;
                    }
                    if (DoReplace) {
                        *pDst++ = replace;
                    }
                    pSrc++;
                    while (pSrc < pSrcLast) {
                        char ch = *pSrc++;
                        if (IsCharTypeMethod(ch)) {
                            if (!DoReplace) {
                                continue;
                            }
                            *pDst++ = replace;
                            continue;
                        }
                        *pDst++ = ch;
                    }
                    return new string(pBuffer, 0, (int) (pDst - pBuffer));
                }
            }
        }

        public static string StringEscapeCaret(string str) {
            return StringEscape(str, Chr.IsEscapeCaretExS, '^', true);
        }

        public static string StringEscapeNumberSignStd(string str) {
            return StringEscape(str, Chr.IsEscapeNumberSignExS, '#', false);
        }

        public static string StringEscapeNumberSignName(string str) {
            return StringEscape(str, Chr.IsEscapeNumberSignName, '#', false);
        }

        /// <summary>
        /// Encodes &amp;, &lt;, &gt; and double quote; the single quote is left as is. Null or
        /// empty gives string.Empty and text without those four comes back unchanged. The first
        /// loop only finds where encoding must start; the clean prefix is then copied whole.
        /// </summary>
        public static string StringHtmlEncode(string s) {
            int length = (s == null) ? -1 : s.Length;
            if (length <= 0) {
                return string.Empty;
            }
            for (int i = 0; i < length; i++) {
                char c = s[i];
                switch (c) {
                    case '&':
                    case '<':
                    case '>':
                    case '"':
                        break;
                    default:
                        continue;
                }
                // Capacity rounds length + 1024 down to a multiple of 512, leaving room for
                // entities: length 100 gives 1024, length 700 gives 1536.
                StringBuilder builder = new StringBuilder((length + 0x400) & -512);
                if (i > 0) {
                    builder.Append(s.Substring(0, i));
                }
                while (i < length) {
                    c = s[i++];
                    switch (c) {
                        case '&':
                            builder.Append("&amp;");
                            break;

                        case '<':
                            builder.Append("&lt;");
                            break;

                        case '>':
                            builder.Append("&gt;");
                            break;

                        case '"':
                            builder.Append("&quot;");
                            break;

                        default:
                            builder.Append(c);
                            break;
                    }
                }
                return builder.ToString();
            }
            return s;
        }

        /// <summary>
        /// Also turns each "\n" into "&lt;br /&gt;\r\n" and drops every "\r", so "a\r\nb" and
        /// "a\nb" both give "a&lt;br /&gt;\r\nb" and a lone "\r" vanishes.
        /// </summary>
        public static string StringHtmlEncodeBr(string s) {
            int length = (s == null) ? -1 : s.Length;
            if (length <= 0) {
                return string.Empty;
            }
            for (int i = 0; i < length; i++) {
                char c = s[i];
                switch (c) {
                    case '&':
                    case '<':
                    case '>':
                    case '"':
                    case '\n':
                    case '\r':
                        break;
                    default:
                        continue;
                }
                StringBuilder builder = new StringBuilder((length + 0x400) & -512);
                if (i > 0) {
                    builder.Append(s.Substring(0, i));
                }
                while (i < length) {
                    c = s[i++];
                    switch (c) {
                        case '&':
                            builder.Append("&amp;");
                            break;

                        case '<':
                            builder.Append("&lt;");
                            break;

                        case '>':
                            builder.Append("&gt;");
                            break;

                        case '"':
                            builder.Append("&quot;");
                            break;

                        case '\n':
                            builder.Append("<br />\r\n");
                            break;

                        case '\r':
                            break;

                        default:
                            builder.Append(c);
                            break;
                    }
                }
                return builder.ToString();
            }
            return s;
        }

        /// <summary>
        /// Null or empty gives "&amp;nbsp;", so the result is never empty; other text goes to
        /// StringHtmlEncode.
        /// </summary>
        public static string StringHtmlEncodeNbsp(string s) {
            if ((s == null) || (s.Length <= 0)) {
                return "&nbsp;";
            }
            return StringHtmlEncode(s);
        }

        /// <summary>
        /// Same rule in front of StringHtmlEncodeBr.
        /// </summary>
        public static string StringHtmlEncodeNbspBr(string s) {
            if ((s == null) || (s.Length <= 0)) {
                return "&nbsp;";
            }
            return StringHtmlEncodeBr(s);
        }

        /// <summary>
        /// Replaces each match with replace one for one, keeping the length; null or empty gives
        /// string.Empty, text without matches comes back unchanged.
        /// </summary>
        public static string StringReplaceCharType(string s, Chr.IsCharTypeDelegate IsCharTypeMethod, char replace) {
            int len = (s == null) ? -1 : s.Length;
            if (len <= 0) {
                return string.Empty;
            }
            for (int i = 0; i < len; i++) {
                if (IsCharTypeMethod(s[i])) {
                    return StringCharTypeSub(s, IsCharTypeMethod, replace, true, len, i);
                }
            }
            return s;
        }

        /// <summary>
        /// Drops each match; the '\0' passed on is never written because DoReplace is false.
        /// </summary>
        public static string StringRemoveCharType(string s, Chr.IsCharTypeDelegate IsCharTypeMethod) {
            int len = (s == null) ? -1 : s.Length;
            if (len <= 0) {
                return string.Empty;
            }
            for (int i = 0; i < len; i++) {
                if (IsCharTypeMethod(s[i])) {
                    return StringCharTypeSub(s, IsCharTypeMethod, '\0', false, len, i);
                }
            }
            return s;
        }

        /// <summary>
        /// Collapses each run of consecutive matches into one replace: with a whitespace test and
        /// '_', "a  \tb " gives "a_b_". Null or empty gives string.Empty; text without matches
        /// comes back unchanged.
        /// </summary>
        public static unsafe string StringReplGroupCharType(string s, Chr.IsCharTypeDelegate IsCharTypeMethod, char replace) {
            int length = (s == null) ? -1 : s.Length;
            if (length <= 0) {
                return string.Empty;
            }
            for (int i = 0; i < length; i++) {
                if (IsCharTypeMethod(s[i])) {
                    char[] buffer = new char[length];
                    fixed (char* pStr = s) {
                        fixed (char* pBuffer = buffer) {
                            char* pSrc = pStr;
                            char* pSrcLast = pStr + length;
                            char* pDst = pBuffer;
                            while (i-- > 0) {
                                *pDst++ = *pSrc++;
                            }
                            while (pSrc < pSrcLast) {
                                char ch = *pSrc++;
                                if (IsCharTypeMethod(ch)) {
                                    *pDst++ = replace;
                                    // Skips the rest of the run so it yields a single replace.
                                    while ((pSrc < pSrcLast) && IsCharTypeMethod(*pSrc)) {
                                        pSrc++;
                                    }
                                    continue;
                                }
                                *pDst++ = ch;
                            }
                            return new string(pBuffer, 0, (int) (pDst - pBuffer));
                        }
                    }
                }
            }
            return s;
        }

        public static string StringUnescapeCaret(string str) {
            return StringUnescape(str, '^', true);
        }

        public static string StringUnescapeNumberSign(string str) {
            return StringUnescape(str, '#', false);
        }

        /// <summary>
        /// Scans back from the end, stopping at the first '.', '\', '/' or ':'. Only a dot met
        /// before any separator splits, and FileExt keeps the dot: "C:\d.x\a.tar.gz" gives
        /// "C:\d.x\a.tar" and ".gz", while "C:\d.x\a" has no extension because the backslash ends
        /// the scan. FileName must not be null.
        /// </summary>
        public static void SplitFileName(string FileName, out string FilePart, out string FileExt) {
            char ch;
            FilePart = FileName;
            FileExt = string.Empty;
            int length = FileName.Length;
            int pos = length;
            while (pos > 0) {
                ch = FileName[--pos];
                if (ch == '.') {
                    FilePart = FileName.Remove(pos);
                    FileExt = FileName.Substring(pos, length - pos);
                    break;
                }
                if ((ch == '\\') || (ch == '/')) {
                    break;
                }
                if (ch == ':') {
                    break;
                }
            }
        }

        /// <summary>
        /// Removes one trailing '\' or '/' unless the text is under two characters or the separator
        /// follows ':': "dir\" gives "dir", "C:\" and "/" stay, and "a//" loses one slash.
        /// </summary>
        public static string RemoveEndDirSepChar(string PathName) {
            char ch;
            int length = PathName.Length;
            if (length < 2) {
                return PathName;
            }
            ch = PathName[length - 1];
            if ((ch != '\\') && (ch != '/')) {
                return PathName;
            }
            ch = PathName[length - 2];
            if (ch == ':') {
                return PathName;
            }
            return PathName.Substring(0, length - 1);
        }

        /// <summary>
        /// Whitespace and control characters are skipped only between tokens. Each split character
        /// is a token of its own; other runs extend to the next split character or the end, keeping
        /// inner and trailing spaces: with ',' as splitter, "a b ,c" gives "a b ", "," and "c".
        /// </summary>
        public unsafe static string[] Tokenize(string Str, Chr.IsCharTypeDelegate IsCharTypeSplit) {
            List<string> list = new List<string>(0x20);
            fixed (char* pStr = Str) {
                char* p = pStr;
                char* pLast = pStr + Str.Length;
                while (p < pLast) {
                    if (Chr.IsWhiteOrCtrl(*p)) {
                        p++;
                        continue;
                    }
                    if (IsCharTypeSplit(*p)) {
                        list.Add(new string(p, 0, 1));
                        p++;
                        continue;
                    }
                    char* pStart = p;
                    do {
                        p++;
                    }
                    while ((p < pLast) && !IsCharTypeSplit(*p));
                    list.Add(new string(pStart, 0, (int) (p - pStart)));
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// False for bad bounds (LenMin below 0 or LenMax below LenMin), a length outside them, or
        /// any character IsIllegalCharMethod accepts; null counts as length -1 and always fails.
        /// </summary>
        public static bool IsValidString(string s, Chr.IsCharTypeDelegate IsIllegalCharMethod, int LenMin, int LenMax) {
            if ((LenMin < 0) || (LenMax < LenMin)) {
                return false;
            }
            int length = (s == null) ? -1 : s.Length;
            if ((length < LenMin) || (length > LenMax)) {
                return false;
            }
            return StringHasCharType(s, IsIllegalCharMethod);
        }

        /// <summary>
        /// Throws ArgumentException unless 1 &lt;= LenMin &lt;= LenMax &lt;= 255. Leading and
        /// trailing spaces are skipped; the rest must fit the bounds, not start or end with '.',
        /// and hold none of \ / : " &lt; &gt; | * ? nor a character Chr.IsWhiteOrOtherExS accepts.
        /// The part before the last dot, upper-cased, must not be in Parse.IllegalFileNames.
        /// </summary>
        public static bool IsValidFileName(string s, int LenMin, int LenMax) {
            if (((LenMin <= 0) || (LenMax < LenMin)) || (LenMax > 0xff)) {
                throw new ArgumentException("LenMin/LenMax");
            }
            int last = (s == null) ? -1 : s.Length;
            if (last < LenMin) {
                return false;
            }
            int srcIdx = 0;
            while (s[srcIdx] == ' ') {
                if (++srcIdx >= last) {
                    return false;
                }
            }
            while (s[--last] == ' ') {
                if (last < LenMin) {
                    return false;
                }
            }
            // dot starts one past the last kept character, so with no dot the whole trimmed name
            // is checked: for "  report.txt " srcIdx is 2, last 11, len 10, and "REPORT" is
            // checked.
            int dot = last + 1;
            int len = dot - srcIdx;
            if (((len < LenMin) || (len > LenMax)) || ((s[srcIdx] == '.') || (s[last] == '.'))) {
                return false;
            }
            for (int i = srcIdx; i <= last; i++) {
                char ch = s[i];
                if (ch == '.') {
                    dot = i;
                    continue;
                }
                if ((((ch == '\\') || (ch == '/')) || ((ch == ':') || (ch == '"'))) || (((ch == '<') || (ch == '>')) || (((ch == '|') || (ch == '*')) || (ch == '?')))) {
                    return false;
                }
                if (Chr.IsWhiteOrOtherExS(ch)) {
                    return false;
                }
            }
            string name = s.Substring(srcIdx, dot - srcIdx).ToUpperInvariant();
            string[] illegalFileNames = Teltavan.File.Parse.IllegalFileNames;
            for (int j = 0; j < illegalFileNames.Length; j++) {
                if (name == illegalFileNames[j]) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces each reserved character, or one Chr.IsWhiteOrOtherExS accepts, with replace.
        /// Null or empty gives replace alone, text over 255 characters is cut to 255, and a first
        /// or last dot becomes '*' so it is replaced too: ".a:b." with '_' gives "_a_b_". The
        /// builder starts at the first bad character with the prefix copied. If the part before the
        /// last inner dot is in Parse.IllegalFileNames, replace is put in front.
        /// </summary>
        public static string MakeValidFileName(string s, char replace) {
            StringBuilder builder = null;
            int length = (s == null) ? -1 : s.Length;
            if (length <= 0) {
                return replace.ToString();
            }
            if (length > 0xff) {
                s = s.Remove(0xff);
                length = 0xff;
            }
            int dot = length;
            for (int i = 0; i < length; i++) {
                char ch = s[i];
                if (ch == '.') {
                    if ((i == 0) || (i == (length - 1))) {
                        ch = '*';
                    } else {
                        // Replacement is one for one, so dot stays a valid index for s.Remove(dot)
                        // after s is rebuilt.
                        dot = i;
                    }
                }
                if ((((ch == '\\') || (ch == '/')) || ((ch == ':') || (ch == '"'))) || (((ch == '<') || (ch == '>')) || (((ch == '|') || (ch == '*')) || (ch == '?'))) || Chr.IsWhiteOrOtherExS(ch)) {
                    if (builder == null) {
                        builder = new StringBuilder(length);
                        if (i > 0) {
                            builder.Append(s.Substring(0, i));
                        }
                    }
                    builder.Append(replace);
                } else if (builder != null) {
                    builder.Append(ch);
                }
            }
            if (builder != null) {
                s = builder.ToString();
            }
            string name = s.Remove(dot).ToUpperInvariant();
            foreach (string illegal in Teltavan.File.Parse.IllegalFileNames) {
                if (name == illegal) {
                    return (replace + s);
                }
            }
            return s;
        }

        /// <summary>
        /// Text after the last '\', '/' or ':'; empty when the path ends with one, the whole input
        /// when none: "C:\d\a.txt" gives "a.txt", "C:" gives "".
        /// </summary>
        public static string GetFileName(string PathName) {
            string str = PathName;
            int length = PathName.Length;
            int index = length;
            while (index > 0) {
                char ch = PathName[--index];
                if (((ch != '\\') && (ch != '/')) && (ch != ':')) {
                    continue;
                }
                if (++index >= length) {
                    return string.Empty;
                }
                str = PathName.Substring(index, length - index);
                break;
            }
            return str;
        }

        /// <summary>
        /// Equality, hash code and order depend only on Key, compared ordinally; Value is ignored,
        /// so items with equal keys are equal whatever they hold.
        /// </summary>
        public class GenericOrdinal<T> : IEquatable<Str.GenericOrdinal<T>>, IComparable<Str.GenericOrdinal<T>> {
            public string Key;
            public T Value;

            public GenericOrdinal() {
            }

            public GenericOrdinal(string Key, T Value) {
                this.Key = Key;
                this.Value = Value;
            }

            /// <summary>
            /// Handles null on either side before Equals, so comparing with null does not throw.
            /// </summary>
            public static bool operator ==(Str.GenericOrdinal<T> a, Str.GenericOrdinal<T> b) {
                if (ReferenceEquals(a, b)) {
                    return true;
                }
                if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) {
                    return false;
                }
                return a.Equals(b);
            }

            public static bool operator !=(Str.GenericOrdinal<T> a, Str.GenericOrdinal<T> b) {
                return !(a == b);
            }

            public bool Equals(Str.GenericOrdinal<T> Other) {
                if (ReferenceEquals(Other, null)) {
                    return false;
                }
                return (this.Key == Other.Key);
            }

            public override bool Equals(object obj) {
                return ((obj is Str.GenericOrdinal<T>) && this.Equals(obj as Str.GenericOrdinal<T>));
            }

            /// <summary>
            /// Throws when Key is null, while Equals and CompareTo accept null keys.
            /// </summary>
            public override int GetHashCode() {
                return this.Key.GetHashCode();
            }

            /// <summary>
            /// A null Other sorts first; == here is the overloaded operator, which checks
            /// references before Equals.
            /// </summary>
            public int CompareTo(Str.GenericOrdinal<T> Other) {
                if (Other == null) {
                    return 1;
                }
                return string.CompareOrdinal(this.Key, Other.Key);
            }

            /// <summary>
            /// The list must already be sorted by Key ordinally, since List.BinarySearch uses this
            /// CompareTo. A new key goes in at ~index and true is returned: with keys "A" and "C",
            /// "B" gets ~(-2) = 1. An existing key is inserted before the match only with
            /// AllowDuplicates, and false is returned either way.
            /// </summary>
            public bool BinaryInsert(List<Str.GenericOrdinal<T>> GenericOrdinalList, bool AllowDuplicates) {
                bool inserted;
                int index = GenericOrdinalList.BinarySearch(this);
                if ((inserted = index < 0)) {
                    GenericOrdinalList.Insert(~index, this);
                } else if (AllowDuplicates) {
                    GenericOrdinalList.Insert(index, this);
                }
                return inserted;
            }
        }
    }
}
