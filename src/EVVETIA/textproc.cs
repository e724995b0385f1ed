/*
 * Copies a text file to a destination file or the console while applying a small preprocessor
 * driven by a token character, '#' by default. StartUp parses switches, the source and destination
 * paths and NAME=VALUE definitions. CmdExe then runs ProcFile on the source, which reads lines and
 * lets ProcLineDirectives handle define, undef, ifdef, ifndef, else, endif, include, textinc and
 * strinc lines. Other lines go through ProcTextDirectives, which replaces token-delimited names
 * before the line is written. Included files recurse through ProcFile and share KeyVal, the IfElse
 * stack and the single output writer, which is opened lazily and closed by CloseDstTxtWriter.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Teltavan;
using File = Teltavan.File;

namespace EVVETIA
{
    public class textproc : ICommand
    {
        private string PathSrc, PathDst;
        private char TokenChar;
        /// <summary>
        /// Names used in token substitutions; filled from command-line NAME=VALUE arguments and
        /// changed by define and undef directives.
        /// </summary>
        private Dictionary<string, string> KeyVal;
        private bool OptM, OptO, OptN, OptU;
        private File.Txt.BomCode OptICode, OptOCode;
        private int OptIPage, OptOPage;
        /// <summary>
        /// Characters that get a backslash in front in escaped output; it always starts with single
        /// quote, double quote and backslash, and /E appends more.
        /// </summary>
        private string EscapeChars;

        public int CmdExe()     // command line is already parsed for switches and arguments
        {
            StartUp();

            // The output objects start out null so the first ProcFile opens the writer through
            // OpenDstTxtWriter.
            fDst = null;
            mDst = null;
            wDst = null;
            TxtWriter = null;

            // The bottom entry, true, is the top-level active state; else and endif refuse to pop
            // it, so the stack is never empty.
            IfElse = new Stack<bool>(32);
            IfElse.Push(true);

            try
            {
                ProcFile(PathSrc, true, null);
                // Only reached on success; it nulls the stream fields, so the finally block
                // disposes only what an exception left open.
                CloseDstTxtWriter();
            }
            finally
            {
                TxtWriter = null;
                if (wDst != null) wDst.Dispose();
                if (mDst != null) mDst.Dispose();
                if (fDst != null) fDst.Dispose();
            }
            return 0;
        }


        /// <summary>
        /// fDst writes straight to the destination file, while mDst buffers /M output for
        /// comparison; CloseDstTxtWriter requires that they are not both set.
        /// </summary>
        private FileStream fDst;
        private MemoryStream mDst;
        private File.Txt.Writer wDst;
        private TextWriter TxtWriter;

        /// <summary>
        /// Set by StartUp to the token character around "strinc", e.g. "#strinc#".
        /// </summary>
        private string StrIncToken;         // include token
        /// <summary>
        /// Each entry says whether lines at that nesting level are emitted; the top entry is
        /// checked for every line.
        /// </summary>
        private Stack<bool> IfElse;         // stack of last if expression

        /// <summary>
        /// With TextDirectives false (plain include) the non-directive lines are read only for
        /// their directives and never written. A non-null StrIncExpr is a template whose
        /// StrIncToken is replaced by each escaped line.
        /// </summary>
        private void ProcFile(string FileName, bool TextDirectives, string StrIncExpr)
        {
            using (FileStream fSrc = File.Ext.Open(FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                File.Txt TxtReader = OpenSrcText(fSrc);
                // The writer is opened after the first source's BOM is read, so without /O the
                // output takes that file's encoding.
                if (TxtWriter == null) OpenDstTxtWriter();

                // Nesting depth on entry; a file must close every ifdef or ifndef it opens.
                int CurIfElse = IfElse.Count, LineNbr = 1;

                try
                {
                    string Line;
                    while ((Line = TxtReader.ReadLine(null)) != null)
                    {
                        // Directive lines are handled even inside inactive blocks, so nesting and
                        // else/endif stay tracked.
                        if (ProcLineDirectives(Line) == false)
                        {
                            if (TextDirectives && IfElse.Peek())
                            {
                                Line = ProcTextDirectives(Line, StrIncExpr != null);
                                // Example: with the template "#strinc#", and the line say "hi",
                                // the line is escaped to say \"hi\" and written as "say \"hi\"",.
                                if (StrIncExpr != null) Line = StrIncExpr.Replace(StrIncToken, Line);
                                TxtWriter.WriteLine(Line);
                            }
                        }
                        ++LineNbr;
                    }

                    if (IfElse.Count != CurIfElse) throw new UserException("Missing \"endif\".");
                }
                catch (Exception e)
                {
                    // Each enclosing file wraps the inner message with its own name and line, so a
                    // nested error shows the whole include chain.
                    throw new UserException("Error in file \"" + FileName + "\" on line " + LineNbr.ToString() + ":\r\n" + EVVETIA.ExceptionMessage(e));
                }
            }
        }

        /// <summary>
        /// Scans the line through a pointer. TokenChar+name+TokenChar becomes the name's value, and
        /// TokenChar+name+backslash+TokenChar becomes the value with EscapeChars
        /// backslash-prefixed. A token character followed by a character that Chr.IsNotUnicodeLabel
        /// accepts yields that character. Undefined names and unterminated tokens throw.
        /// </summary>
        private unsafe string ProcTextDirectives(string Line, bool Escape)       // process text directives in a line and return the processed string or same string
        {
            int StrLen = Line.Length;

            // Precedence makes this (StrLen + 2048) & ~1023, which rounds down to a multiple of
            // 1024 that is always more than StrLen + 1024; e.g. 100 gives 2048.
            StringBuilder sbOut = new StringBuilder(StrLen + 2048 & ~1023);
            fixed (char* StrFix = Line)
            {
                char* pIn = StrFix, pEnd, pTokStart;
                pEnd = pIn + StrLen;
                while (pIn < pEnd)
                {
                    // get next character
                    char Ch = *pIn++;
                    if (Ch == TokenChar)                // token
                    {
                        if (pIn >= pEnd) throw new UserException("Token character at end of line.");

                        // get next character
                        pTokStart = pIn;
                        Ch = *pIn++;
                        if (Chr.IsNotUnicodeLabel(Ch))
                        {
                            // StartUp requires TokenChar to pass IsNotUnicodeLabel, so a doubled
                            // token character emits one literal token character.
                            sbOut.Append(Ch);
                            continue;
                        }
                        // Everything up to the next token character is the name, so a name cannot
                        // contain the token character.
                        do
                        {
                            if (pIn >= pEnd) throw new UserException("Missing ending token character.");
                            Ch = *pIn++;
                        }
                        while (Ch != TokenChar);

                        // A backslash right before the closing token character selects escaping
                        // and is left out of the name. For "#VER\#", pIn - pTokStart is 5, and
                        // minus 2 that gives the 3 characters "VER".
                        bool Esc = pIn[-2] == '\\';
                        StrLen = (int)(pIn - pTokStart) - (Esc ? 2 : 1);
                        string Key = new string(pTokStart, 0, StrLen), Val;
                        if (KeyVal.TryGetValue(Key, out Val) == false) throw new UserException("Name \"" + Key + "\" is not defined.");
                        // With the default escape set, the value it's becomes it\'s.
                        if (Esc)
                        {
                            StrLen = Val.Length;
                            for (int Index = 0; Index < StrLen; ++Index)
                            {
                                Ch = Val[Index];
                                if (EscapeChars.IndexOf(Ch) >= 0) sbOut.Append('\\');
                                sbOut.Append(Ch);
                            }
                        }
                        else sbOut.Append(Val);
                        continue;
                    }

                    // Escape is true only for strinc lines: literal characters are then escaped,
                    // while a value from a token without the backslash mark is appended unchanged.
                    if (Escape)
                    {
                        if (EscapeChars.IndexOf(Ch) >= 0) sbOut.Append('\\');
                        sbOut.Append(Ch);
                    }
                    else sbOut.Append(Ch);
                }
            }

            return sbOut.ToString();
        }

        /// <summary>
        /// A directive line has TokenChar in column 0 followed directly by a word. A second token
        /// character or whitespace there, or an unknown word, returns false and the line is treated
        /// as text.
        /// </summary>
        private bool ProcLineDirectives(string Line)       // process line directives or return false
        {
            // get directive
            if (Line.Length <= 0) return false;

            if (Line[0] != TokenChar) return false;

            LineArgs Args = new LineArgs(Line.Substring(1), TokenChar);
            if (Args.StartsWithArg(TokenChar) == false) return false;

            string Dir = Args.GetNext(false), Val;

            // Whether the enclosing block is active; inside inactive blocks, define, undef and
            // include are still parsed and name-checked but have no effect.
            bool Define = IfElse.Peek();

            if (Dir == "define")
            {
                Dir = Args.GetNext(false);
                // Only one token, a word or a quoted string, is taken as the value; text after it
                // on the line is not read.
                Val = Args.GetNext(true);

                if (Str.IsValidString(Dir, Chr.IsNotUnicodeLabel, 1, 256) == false)
                {
                    throw new UserException("Illegal name.");
                }
                if (Define)
                {
                    // Redefining needs an undef first, and this also holds for names given on the
                    // command line.
                    if (KeyVal.ContainsKey(Dir)) throw new UserException("Name already defined.");
                    KeyVal.Add(Dir, Val);
                }
            }
            else if (Dir == "undef")
            {
                Dir = Args.GetNext(false);

                if (Str.IsValidString(Dir, Chr.IsNotUnicodeLabel, 1, 256) == false)
                {
                    throw new UserException("Illegal name.");
                }
                if (Define)
                {
                    if (KeyVal.ContainsKey(Dir) == false) throw new UserException("Name is not defined.");
                    KeyVal.Remove(Dir);
                }
            }
            else if (Dir == "ifdef")
            {
                Dir = Args.GetNext(false);

                if (Str.IsValidString(Dir, Chr.IsNotUnicodeLabel, 1, 256) == false)
                {
                    throw new UserException("Illegal name.");
                }
                // An ifdef nested in an inactive block is itself inactive, whatever the name.
                IfElse.Push(Define && KeyVal.ContainsKey(Dir));
            }
            else if (Dir == "else")
            {
                // A count of 1 means only the base entry is left.
                if (IfElse.Count <= 1) throw new UserException("\"else\" without \"if\".");
                // Define holds the popped branch's state, so else is active only when the parent
                // is active and the if branch was not. A parent of true with a false condition
                // gives true; a parent of false gives false either way.
                IfElse.Pop(); IfElse.Push(IfElse.Peek() && !Define);
            }
            else if (Dir == "endif")
            {
                if (IfElse.Count <= 1) throw new UserException("\"endif\" without \"if\".");
                IfElse.Pop();
            }
            else if (Dir == "ifndef")
            {
                Dir = Args.GetNext(false);

                if (Str.IsValidString(Dir, Chr.IsNotUnicodeLabel, 1, 256) == false)
                {
                    throw new UserException("Illegal name.");
                }
                IfElse.Push(Define && !KeyVal.ContainsKey(Dir));
            }
            else if (Dir == "include")
            {
                if (Args.IsNextChar('"') == false) throw new UserException("Missing '\"'.");
                Dir = Args.GetNext(true);
                if (Define)
                {
                    // A plain include handles only the directives of that file, such as
                    // definitions; its text lines are dropped.
                    ProcFile(Dir, false, null);
                }
            }
            else if (Dir == "textinc")
            {
                if (Args.IsNextChar('"') == false) throw new UserException("Missing '\"'.");
                Dir = Args.GetNext(true);
                if (Define)
                {
                    ProcFile(Dir, true, null);
                }
            }
            else if (Dir == "strinc")
            {
                if (Args.IsNextChar('"') == false) throw new UserException("Missing '\"'.");
                Dir = Args.GetNext(true);
                // GetToEnd skips at most one separating character, so the rest of the line,
                // including any further spaces, is the template.
                Val = Args.GetToEnd();

                // The template must contain the strinc token, because that is where each line is
                // inserted.
                if (Val.IndexOf(StrIncToken) < 0) throw new UserException("Missing " + StrIncToken + " in expression.");
                if (Define)
                {
                    ProcFile(Dir, true, Val);
                }
            }
            else return false;

            return true;
        }

        /// <summary>
        /// A BOM found here overwrites OptICode itself, so it also becomes the fallback for files
        /// read later and, without /O, for the output.
        /// </summary>
        private File.Txt OpenSrcText(FileStream fSrc)       // open and read encoding of the source file
        {
            File.Ext.LimitFileSizeInt(fSrc.Length);

            File.Txt Text = new File.Txt(fSrc);

            File.Txt.BomCode bom = Text.BomRead();
            if (bom != File.Txt.BomCode.None) OptICode = bom;

            // Without a BOM, the code from /I (or None) together with OptIPage, by default the
            // system ANSI code page, chooses the encoding.
            Text.SetEncoding(File.Txt.BomCreateEncoding(OptICode, OptIPage));
            Text.StartRead();
            return Text;
        }

        /// <summary>
        /// Called once, on the first source file; a null PathDst (CON) writes to Console.Out with
        /// no BOM or encoding setup.
        /// </summary>
        private void OpenDstTxtWriter()
        {
            if (PathDst == null)
            {
                TxtWriter = Console.Out;
                return;
            }

            File.Txt Text;

            if (OptM)
            {
                // With /M and an existing file, output goes to a memory stream that
                // CloseDstTxtWriter compares with the file.
                bool Bool = File.Ext.Exist(PathDst, false, true, true);
                if (Bool)
                {
                    if (OptO == false)
                    {
                        using (FileStream fDst = File.Ext.Open(PathDst, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            File.Ext.LimitFileSizeInt(fDst.Length);
                            Text = new File.Txt(fDst);

                            // Without /O the existing file's BOM is kept for the new content, so
                            // an unchanged result compares equal; the code page follows the input.
                            File.Txt.BomCode bom = Text.BomRead();             // get bom from destination file
                            if (bom != File.Txt.BomCode.None) OptOCode = bom;
                            fDst.Close();
                        }
                        OptOPage = OptIPage;
                        mDst = new MemoryStream(8192);
                        Text = new File.Txt(mDst);
                    }
                    else
                    {
                        mDst = new MemoryStream(8192);
                        Text = new File.Txt(mDst);
                    }
                }
                else
                {
                    // For a new file without /O, the output copies the input's BOM code and code
                    // page.
                    if (OptO == false)
                    {
                        OptOCode = OptICode;
                        OptOPage = OptIPage;
                    }
                    fDst = File.Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None);
                    Text = new File.Txt(fDst);
                }
            }
            else
            {
                if (OptO == false)
                {
                    OptOCode = OptICode;
                    OptOPage = OptIPage;
                }
                // FileMode.Create empties an existing destination at once, before any line is
                // processed.
                fDst = File.Ext.Open(PathDst, FileMode.Create, FileAccess.Write, FileShare.None);
                Text = new File.Txt(fDst);
            }

            // /U writes LF line endings.
            if (OptU) Text.NewLine = "\n";

            // /N leaves out the BOM; when written, the BOM goes to the stream before the encoding
            // is set.
            if (OptN == false) Text.BomWrite(OptOCode);

            Text.SetEncoding(File.Txt.BomCreateEncoding(OptOCode, OptOPage));

            Text.StartWrite();
            wDst = new File.Txt.Writer(Text);
            TxtWriter = wDst;
        }

        /// <summary>
        /// Flushing and disposing the writer first pushes all text into mDst or fDst before the
        /// comparison or close.
        /// </summary>
        private void CloseDstTxtWriter()
        {
            TxtWriter = null;
            if (PathDst != null)
            {
                if (wDst == null) throw new InternalException();

                wDst.Flush();
                wDst.Dispose();
                wDst = null;
                if (mDst != null)
                {
                    mDst.Flush();

                    // mDst and fDst must not both be open at this point.
                    if (fDst != null) throw new InternalException();

                    fDst = File.Ext.Open(PathDst, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    File.Ext.LimitFileSizeInt(fDst.Length);
                    // Only differing content is written: the file is truncated to zero and filled
                    // from the buffer; otherwise it is left as it was.
                    bool Bool = File.Ext.IsEqualStreams(fDst, mDst);
                    if (Bool == false)
                    {
                        mDst.Position = 0;
                        fDst.SetLength(0);
                        mDst.WriteTo(fDst);
                    }
                    mDst.Close();
                    mDst.Dispose();
                    mDst = null;
                }
                // Whichever branch was taken, a file stream must be open here.
                if (fDst == null) throw new InternalException();

                fDst.Close();
                fDst.Dispose();
                fDst = null;
            }
        }

        /// <summary>
        /// Defaults come first: the '#' token, no BOM codes, and the system ANSI code page for both
        /// input and output.
        /// </summary>
        private void StartUp()      // parse command line arguments
        {
            int ArgNbr = 0; int ArgNotSwitchCnt = 0;
            OptICode = File.Txt.BomCode.None;
            OptOCode = File.Txt.BomCode.None;
            OptIPage = File.Ext.SystemANSICodePage;
            OptOPage = OptIPage;
            OptM = false; OptO = false; OptN = false; OptU = false;

            TokenChar = '#';

            KeyVal = new Dictionary<string, string>(128);

            EscapeChars = "'\"\\";

            string Arg;
            while ((Arg = Args.GetNext()) != null)      // for each command line argument
            {
                ++ArgNbr;
                int sl = Arg.Length;
                if (sl > 0)
                {
                    if (Arg[0] == '/')          // switch
                    {
                        sl -= 2;
                        // A lone "/" has length 1 and is rejected before Arg[1] is read.
                        if (sl < 0) goto ERROR_ARG;
                        if (sl == 0)
                        {
                            switch (char.ToUpperInvariant(Arg[1]))
                            {
                                case 'M': OptM = true; break;
                                case 'N': OptN = true; break;
                                case 'U': OptU = true; break;
                                default: goto ERROR_ARG;
                            }
                            continue;
                        }
                        switch (char.ToUpperInvariant(Arg[1]))
                        {
                            case 'C':
                                // A single non-digit character is taken as it is (e.g. /C@);
                                // otherwise the rest is parsed as a number from 1 to
                                // char.MaxValue, so /C64 also gives '@'.
                                if (sl == 1 && (Arg[2] < '0' || Arg[2] > '9')) TokenChar = Arg[2];
                                else
                                {
                                    int Value;
                                    if (!Format.Int32TryParseArgOptHex(Arg.Substring(2), out Value) || Value < 1 || Value > char.MaxValue) goto ERROR_ARG;
                                    TokenChar = (char)Value;
                                }
                                // The token character must also pass Chr.IsNotUnicodeLabel, which
                                // the doubled-token rule in ProcTextDirectives relies on.
                                if (Chr.IsWhiteOrOther(TokenChar)) goto ERROR_ARG;
                                if (Chr.IsNotUnicodeLabel(TokenChar)) break;                                // must not be a unicode name character
                                goto ERROR_ARG;
                            case 'E':
                                // The base escape set is always kept, and every added character
                                // must pass Chr.IsNotUnicodeLabel.
                                EscapeChars = "'\"\\" + Arg.Substring(2);
                                if (Str.StringHasNotCharType(EscapeChars, Chr.IsNotUnicodeLabel)) break;
                                goto ERROR_ARG;
                            case 'I':
                                if (!Format.ParseBomCode(Arg.Substring(2), out OptICode, out OptIPage)) goto ERROR_ARG;
                                break;
                            case 'O':
                                if (!Format.ParseBomCode(Arg.Substring(2), out OptOCode, out OptOPage)) goto ERROR_ARG;
                                // OptO stops OpenDstTxtWriter from replacing the output code with
                                // the input's code or the destination's BOM.
                                OptO = true;
                                break;
                            default: goto ERROR_ARG;
                        }
                        continue;
                    }

                    if (ArgNotSwitchCnt == 0)
                    {
                        PathSrc = Arg;
                        if (!File.Parse.CheckPathForName(ref PathSrc, true, true)) goto ERROR_ARG;
                    }
                    else if (ArgNotSwitchCnt == 1)
                    {
                        // "CON" in any case leaves PathDst null, which sends output to the
                        // console.
                        if (Arg.ToUpperInvariant() != "CON")     // CON: destination is stdout
                        {
                            PathDst = Arg;
                            if (!File.Parse.CheckPathForName(ref PathDst, true, true)) goto ERROR_ARG;
                        }
                    }
                    else
                    {
                        // Arguments from the third on are definitions, and splitting on '=' means
                        // the value cannot contain '='. "VER=1.2" adds VER, "A=b=c" is rejected,
                        // and "A=" gives an empty value.
                        string[] SplitEq = Arg.Split('=');
                        if (SplitEq.Length != 2 || Str.IsValidString(SplitEq[0], Chr.IsNotUnicodeLabel, 1, 256) == false || KeyVal.ContainsKey(SplitEq[0])) goto ERROR_ARG;
                        KeyVal.Add(SplitEq[0], SplitEq[1]);
                    }

                    ++ArgNotSwitchCnt;
                    continue;
                }
                ERROR_ARG:
                throw new UserException("Error in argument #" + ArgNbr + " \"" + Arg + "\".");
            }
            // Source and destination are required; definitions are optional.
            if (ArgNotSwitchCnt >= 2)
            {
                // Built after all switches are read, so it uses the final token character.
                StrIncToken = TokenChar.ToString() + "strinc" + TokenChar.ToString();
                return;
            }
            throw new UserException("Missing arguments.");
        }

        /// <summary>
        /// Tokenizer for a directive line without its leading token character; PosNext advances as
        /// arguments are consumed.
        /// </summary>
        private class LineArgs           // get line arguments
        {
            private string Line;
            private int PosNext, PosEnd;
            private char AltQuote;
            private StringBuilder StringBuild;

            public LineArgs(string StringLine, char AltQuoteChar)
            {
                Line = StringLine; AltQuote = AltQuoteChar;
                PosNext = 0; PosEnd = Line.Length;
                StringBuild = new StringBuilder(128);
            }

            public bool StartsWithArg(char IllegalChar)
            {
                if (PosNext >= PosEnd) return false;
                char c = Line[PosNext];
                // A second token character or whitespace right after the first one means the line
                // is not a directive.
                if (c == IllegalChar || Chr.IsWhiteOrCtrl(c)) return false;
                return true;
            }

            public string GetToEnd()
            {
                if (PosNext < PosEnd && Chr.IsWhiteOrCtrl(Line[PosNext])) ++PosNext;
                if (PosNext >= PosEnd) return string.Empty;
                int Start = PosNext; PosNext = PosEnd;
                return Line.Substring(Start);
            }

            public string GetNext(bool AllowQuotes)            // get next argument or empty string
            {
                while (PosNext < PosEnd && Chr.IsWhiteOrCtrl(Line[PosNext])) ++PosNext;
                // A missing argument comes back as an empty string, not null.
                if (PosNext >= PosEnd) return string.Empty;

                StringBuild.Length = 0;
                char c = Line[PosNext];

                // Both '"' and the token character open a quoted argument closed by the same
                // character; quoted text may hold spaces, and there is no escape inside.
                if (c == '"' || c == AltQuote)
                {
                    if (AllowQuotes == false) throw new UserException("Quotation marks not allowed.");
                    char EndQuote = c; ++PosNext;
                    // copy characters up to an ending quoted character
                    for (; ; )
                    {
                        if (PosNext >= PosEnd) throw new UserException("Missing ending quotation mark.");
                        c = Line[PosNext++];
                        if (c == EndQuote) break;
                        StringBuild.Append(c);
                    }
                    // The closing quote must end the argument, so "a"b is rejected.
                    if (PosNext < PosEnd && Chr.IsWhiteOrCtrl(Line[PosNext]) == false) throw new UserException("Ending quotation mark not last.");
                }
                else
                {
                    // copy characters up to a white character or control code
                    do
                    {
                        c = Line[PosNext++];
                        // The whitespace that ends a word is consumed with it.
                        if (Chr.IsWhiteOrCtrl(c)) break;
                        StringBuild.Append(c);
                    }
                    while (PosNext < PosEnd);
                }

                return StringBuild.ToString();
            }

            /// <summary>
            /// Skips whitespace but does not consume the tested character, so a following
            /// GetNext(true) reads the whole quoted string.
            /// </summary>
            public bool IsNextChar(char c)
            {
                while (PosNext < PosEnd && Chr.IsWhiteOrCtrl(Line[PosNext])) ++PosNext;
                if (PosNext >= PosEnd) return false;
                return Line[PosNext] == c;
            }
        }
    }
}
