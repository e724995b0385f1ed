/*
 * Scans source text files for lines that carry an assembler mark and reads label names and
 * DB/DW/DD/DQ data items written after the mark. From these it generates one MPASM include file
 * that holds the bytes as DB lines, plus EQU or MACRO definitions for each label. CmdExe drives
 * the run: StartUp reads the arguments, AssemblerInit sets formatting and encoding state, ProcDir
 * and ProcFile feed every matching file line by line into ProcLine, and CloseDst finishes the
 * text. Items flow through OutputByte or OutputExpr into the shared OutputAsm and OutputCmt
 * builders, which OutputEnd flushes at eight items per line into an in-memory stream. The first
 * emitted item opens that stream with the BOM of its source file, and the file on disk is
 * rewritten only when the final content differs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FS = System.IO.FileStream;

using MemStream = System.IO.MemoryStream;

namespace EVVETIA
{
    public class asmdata : ICommand
    {
        /// <summary>
        /// Size of the encoder's byte buffer; EncCharBufSize is derived from it so that one chunk
        /// of characters can never encode to more bytes than fit here.
        /// </summary>
        private const int EncByteBufSize = 1536;
        string AsmMark;    // Mark for comments with assembler data.
        string AsmBase;    // Base name of assmebler object. Without underscore.

        /// <summary>
        /// Source directories with file masks, one per argument after the destination, processed in
        /// argument order.
        /// </summary>
        List<CPathSrc> PathSrc;
        /// <summary>
        /// Destination path; it is also printed in the generated header line.
        /// </summary>
        string PathDst;


        // Input & Output
        FS fDst;
        /// <summary>
        /// Generated text is built in memory first so CloseDst can compare it with the existing
        /// destination file before writing anything.
        /// </summary>
        MemStream mDst;
        /// <summary>
        /// Text writer over mDst; it exists from the first emitted item (or from CloseDst) until
        /// CloseDst disposes it.
        /// </summary>
        Teltavan.File.Txt tDst;
        /// <summary>
        /// BOM of the output, taken from the source file that supplies the first data item; every
        /// later data item must come from a file with the same BOM.
        /// </summary>
        Teltavan.File.Txt.BomCode BomDst;
        /// <summary>
        /// BOM of the file ProcFile is currently reading, compared against BomDst by OutputStart.
        /// </summary>
        Teltavan.File.Txt.BomCode BomSrc;

        // Assembler
        Char CommentChar;    // Comments start this character, goes to end of line.
        /// <summary>
        /// Banner lines for the header and trailer, each 95 characters wide.
        /// </summary>
        string CommentRepeat;
        string SpaceRepeat;
        /// <summary>
        /// Every label in order of appearance across all files; CloseDst writes one definition per
        /// entry.
        /// </summary>
        List<AsmLabel> LabelList;
        /// <summary>
        /// Label that emitted items are counted against; ProcFile resets it to null at the start of
        /// each file.
        /// </summary>
        AsmLabel Label;

        // Data
        StringBuilder LineString;
        /// <summary>
        /// Pending DB line text and its matching comment text; OutputEnd writes and clears both
        /// together.
        /// </summary>
        StringBuilder OutputAsm;
        StringBuilder OutputCmt;
        int OutputAddress;            // Current adress of output.
        int OutputOffset;             // Bytes written on current line.
        int OutputBytesPerLine;       // Bytes per line.
        int OutputLineMax;            // Max Characters per output line.
        Int32 OutputCmtPos;           // Position of comments.
        Encoding OutputEncoding;      // Encoding of all bytes.
        Encoder OutputEncoder;
        /// <summary>
        /// Characters per encoder chunk, set in AssemblerInit.
        /// </summary>
        int EncCharBufSize;
        byte[] EncByteBuffer;
        char[] EncCharBuffer;




        public int CmdExe()
        {
            StartUp();
            AssemblerInit();

            // The output streams are created lazily, so they start null; the finally block
            // disposes whatever exists if a source file throws before CloseDst runs.
            fDst = null;
            mDst = null;
            tDst = null;
            try
            {
                foreach (CPathSrc p in PathSrc)
                {
                    ProcDir(p.PathDir, p.PathMask);
                }

                // Writes the trailer and label definitions and updates the destination; it also
                // runs when no data line was found, giving a file with only header and trailer.
                CloseDst();
            }
            finally
            {
                if (tDst != null)
                    tDst.Dispose();
                if (mDst != null)
                    mDst.Dispose();
                if (fDst != null)
                    fDst.Dispose();
            }

            return 0;
        }
        void ProcDir(String PathDir, String PathMask)
        {
            // PathDir is concatenated directly with the mask and with each found name, so the
            // directory part must end with a separator for the names to join correctly.
            using (Teltavan.File.FindFile FF = new Teltavan.File.FindFile(PathDir + PathMask))
            {
                foreach (Teltavan.File.FindData D in FF)
                {
                    // Hidden files, system files and subdirectories are skipped, so subdirectories
                    // are not searched.
                    if ((D.Attributes & System.IO.FileAttributes.Hidden) != 0)
                        continue;
                    if ((D.Attributes & System.IO.FileAttributes.System) != 0)
                        continue;
                    if ((D.Attributes & System.IO.FileAttributes.Directory) != 0)
                        continue;
                    ProcFile(PathDir + D.Name);
                }
            }
        }

        void ProcFile(String FileName)
        {
            using (FS FR = Teltavan.File.Ext.Open(
                FileName, System.IO.FileMode.Open,
                System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                Teltavan.File.Ext.LimitFileSizeInt(FR.Length);
                Teltavan.File.Txt tR = new Teltavan.File.Txt(FR);
                // The BOM picks the decoding encoding, with the system ANSI code page as fallback,
                // and is kept in BomSrc for OutputStart's BOM comparison.
                BomSrc = tR.BomRead();
                tR.SetEncoding(Teltavan.File.Txt.BomCreateEncoding(BomSrc, Teltavan.File.Ext.SystemANSICodePage));
                tR.StartRead();

                // Number of the line being read, starting at 1, used only in the error message.
                Int32 Nline = 1;
                // Labels do not carry over between files, so a file whose first marked line is a
                // type line without a preceding name line fails.
                Label = null;
                try
                {
                    String Line;
                    while ((Line = tR.ReadLine(null)) != null)
                    {
                        ProcLine(Line);
                        Nline++;
                    }
                }
                catch (Exception e)
                {
                    throw new Teltavan.UserException("Error in file \""
                        + FileName + "\" on line " + Nline + ":\r\n" + EVVETIA.ExceptionMessage(e));
                }
            }
        }

        /// <summary>
        /// Parses one line. With the mark not at column 0, the word before the mark names a macro
        /// label. With the mark at column 0, the word after it is either a type (DB, DW, DD, DQ)
        /// that continues data for the current label, or a new plain label name optionally followed
        /// by a type. Data items follow the type, separated by commas, up to the line end or
        /// CommentChar.
        /// </summary>
        unsafe void ProcLine(String Line)
        {
            // Only the first occurrence of the mark counts; lines without it are ignored.
            Int32 PosMark = Line.IndexOf(AsmMark);
            if (PosMark < 0)
                return;

            fixed (char* A_Line = Line)
            {
                Char* p = A_Line;
                Char* q = p + Line.Length;
                Int32 Len = 0;

                // q is moved back over trailing white space, and the scan below treats the
                // character at that point as the line end.
                q = EndWhite(p, q);
                *q = '\0';

                Boolean IsMacro = false;
                Int32 Size = 0;
                if (PosMark > 0)
                {
                    // Expecting LabelName ASM
                    IsMacro = true;
                    // Skips the first word (nothing is skipped if the line begins with white
                    // space), then takes the following word as the macro name.
                    p = NxtWhite(p);
                    p = JmpWhite(p);
                    q = NxtWhite(p);
                    Len = (Int32)(q - p);
                    q = JmpWhite(q);
                    // The name must be followed only by white space and then the mark; otherwise
                    // the line is ignored without error.
                    if (PosMark != (Int32)(q - A_Line))
                        goto FinishLine;
                    q += AsmMark.Length;
                    q = JmpWhite(q);
                }
                else
                {
                    // Expecting ASM Type Dat[,Dat ...]; Name
                    // Expecting ASM D[Type] Dat[,Dat ...]; Name
                    p += AsmMark.Length;
                    p = JmpWhite(p);
                    q = NxtWhite(p);
                    Len = (Int32)(q - p);
                    q = JmpWhite(q);
                    // Size is nonzero only for a type word; zero means this word is a label name.
                    Size = GetTypeSize(p, Len);
                }

                // Reached for every macro line and for column-0 lines whose first word is not a
                // type.
                if (Size == 0)
                {
                    // New label.

                    if (Len > 32)
                        throw new Teltavan.UserException("Name too long.");
                    // The label starts at the current output address, and its Size grows as
                    // OutputByte and OutputExpr emit items for it.
                    Label = new AsmLabel();
                    Label.Name = new String(p, 0, Len);
                    Label.Addr = OutputAddress;
                    Label.Macro = IsMacro;
                    Label.Size = 0;
                    LabelList.Add(Label);

                    // Looks at the word after the name; a name alone on the line (or followed only
                    // by a comment) defines a label without data, and later type lines add to it.
                    p = q;
                    q = NxtWhite(p);
                    Len = (Int32)(q - p);
                    q = JmpWhite(q);

                    // If not end of line, first item after label is type declaration.
                    if (*p == '\0' || *p == CommentChar)
                        goto FinishLine;
                    // A word after the name that is not a type is an error here, unlike the first
                    // word after the mark.
                    Size = GetTypeSize(p, Len);
                    if (Size == 0)
                        throw new Teltavan.UserException("Unknown storage type.");
                }
            

                // If this point is reached, the label seems valid and a
                // data label.

                if (Label == null)
                    throw new Teltavan.UserException("Missing line with name before data.");
            
                    

                    
                // Scan data items.
                for (;;)
                {
                    // An item is either a quoted string or a number or expression. Strings use
                    // single or double quotes, the closing quote must match the opening one, and
                    // escapes follow C, e.g. 'A\x42\n' yields A, B and a line feed. The type does
                    // not widen string bytes: 'AB' under DW still gives two bytes.
                    if (*q == '"' || *q == '\'')
                    {
                        // String.
                        Char Last = (Char) (*q++);
                        while (*q != Last)
                        {
                            if (*q == '\0')
                                throw new Teltavan.UserException("Unexpected end of line in string.");
                            Char Chr;
                            if (*q == '\\')
                            {
                                q++;
                                // q steps past the escape letter here, so the default case reads
                                // that letter back at q - 1.
                                switch (*q++)
                                {
                                    case 'a':
                                        Chr = '\a';
                                        break;
                                    case 'b':
                                        Chr = '\b';
                                        break;
                                    case 'f':
                                        Chr = '\f';
                                        break;
                                    case 'n':
                                        Chr = '\n';
                                        break;
                                    case 'r':
                                        Chr = '\r';
                                        break;
                                    case 't':
                                        Chr = '\t';
                                        break;
                                    case 'v':
                                        Chr = '\v';
                                        break;
                                    case 'x':
                                        // \x takes exactly two hex digits, and HexDigit throws on
                                        // anything else, including the line end; e.g. \x4A gives
                                        // 4*16 + 10 = 74.
                                        Len = HexDigit(*q++) << 4;
                                        Len = Len | HexDigit(*q++);
                                        Chr = (Char)Len;
                                        break;
                                    default:
                                        // A backslash at the very end of the line means the string
                                        // is unterminated; any other escaped character stands for
                                        // itself, so \\ and \" give a backslash and a quote.
                                        if (*(q - 1) == '\0')
                                            throw new Teltavan.UserException("Unexpected end of line in string.");
                                        Chr = (Char)(*(q - 1));
                                        break;
                                }
                            }
                            else
                            {
                                Chr = (Char)(*q++);
                            }
                            LineString.Append(Chr);
                        }
                        // Skips the closing quote and any white space after it.
                        q = JmpWhite(q + 1);
                        // The collected characters go through the output encoding, and each
                        // resulting byte counts toward the current label.
                        OutputString(LineString.ToString());
                        LineString.Length = 0;
                    }
                    else
                    {
                        // An item position with nothing in it, e.g. after a trailing comma, is an
                        // error.
                        if (*q == '\0' || *q == CommentChar)
                            throw new Teltavan.UserException("Missing data.");

                        // Scan to end of value or expression.
                        p = q;
                        // The first word of the item ends at white space, a comment or a comma.
                        while (
                            !Teltavan.Chr.IsWhiteOrCtrl(*q) // White or control.
                            && *q != CommentChar    // Comment start.
                            && *q != ','            // Item seperator.
                            )
                        {
                            q++;
                        }

                        Len = (Int32)(q - p);

                        q = JmpWhite(q);
                        Int64 i64;
                        // A lone number (followed only by the end, a comment or a comma) is
                        // emitted as Size bytes, low byte first: DW 4660 (0x1234) gives
                        // H'34',H'12'. Only the low Size bytes are emitted, and -1 under DB gives
                        // H'FF'.
                        if (    (*q == '\0' || *q == CommentChar || *q == ',')
                            && Format.Int64TryParseArgOptHex(new String(p, 0, Len), out i64))
                        {
                            // Literal number without expression. Output number.
                            for (Len = 0; Len < Size; Len++)
                            {
                                OutputByte((Byte)i64);
                                i64 = i64 >> 8;
                            }
                        }
                        else
                        {
                            // Copy expression verbatim; a wider type gets one item a byte, low byte first.
                            q = p;
                            // Anything else is an expression taken up to the next comma or
                            // comment, so it may contain white space.
                            while (    *q != '\0'         // End of line.
                                    && *q != CommentChar  // Comment start.
                                    && *q != ','          // Item seperator.
                                    )
                            {
                                q++;
                            }
                            // Remove white space from end.
                            q = EndWhite(p, q);
                            Len = (Int32)(q - p);
                            if (Len == 0)
                                throw new Teltavan.UserException("Empty expression.");
                            String Expr = new String(p, 0, Len);
                            // Under DW the expression X becomes ((X)>>H'00')&H'FF' and
                            // ((X)>>H'08')&H'FF', one item per byte; under DB it is copied
                            // unchanged.
                            for (Len = 0; Len < Size; Len++)
                                OutputExpr(Size == 1 ? Expr : "((" + Expr + ")>>H'" + (Len * 8).ToString("X2") + "')&H'FF'");
                            q = JmpWhite(q);
                        }
                    }
                    // After an item, only the line end, a comment, or a comma followed by another
                    // item may come.
                    if (*q == '\0' || *q == CommentChar)
                        break;
                    if (*q != ',')
                        throw new Teltavan.UserException("Data must be separated by commas.");
                    q = JmpWhite(q + 1);
                }
                // Jump target for lines that add no data.
                FinishLine: ;
            }
        }

        /// <summary>
        /// Converts one ASCII hex character in either case to 0..15, e.g. '7' gives 7 and 'c' gives
        /// 12; any other character throws.
        /// </summary>
        Int32 HexDigit(Int32 Chr)
        {
            if (Chr < (Int32)'0')
                throw new Teltavan.UserException("Invalid hex digit.");
            else if (Chr <= (Int32)'9')
                Chr -= ((Int32)'0');
            else if (Chr < (Int32)'A')
                throw new Teltavan.UserException("Invalid hex digit.");
            else if (Chr <= (Int32)'F')
                Chr = Chr - ((Int32)'A') + 10;
            else if (Chr < (Int32)'a')
                throw new Teltavan.UserException("Invalid hex digit.");
            else if (Chr <= (Int32)'f')
                Chr = Chr - ((Int32)'a') + 10;
            else
                throw new Teltavan.UserException("Invalid hex digit.");
            return Chr;
        }

        /// <summary>
        /// Returns the byte count of a two-character type word, ignoring case: DB 1, DW 2, DD 4, DQ
        /// 8. Any other word, including longer ones such as DBX, returns 0.
        /// </summary>
        unsafe Int32 GetTypeSize(Char* p, Int32 Len)
        {
            Int32 Size;
            if (Len != 2)
                return 0;
            if (*p != 'D' && *p != 'd')
                return 0;
            // The second character is read as a 16-bit value and compared with the letter's
            // character code.
            if (*(UInt16*)(p + 1) == 'B' || *(UInt16*)(p + 1) == 'b')
                Size = 1;
            else if (*(UInt16*)(p + 1) == 'W' || *(UInt16*)(p + 1) == 'w')
                Size = 2;
            else if (*(UInt16*)(p + 1) == 'D' || *(UInt16*)(p + 1) == 'd')
                Size = 4;
            else if (*(UInt16*)(p + 1) == 'Q' || *(UInt16*)(p + 1) == 'q')
                Size = 8;
            else
                return 0;
            return Size;
        }

        /// <summary>
        /// Advances past white space and control characters, stopping at the '\0' line end.
        /// </summary>
        unsafe Char* JmpWhite(Char* p)
        {
            while (*p != '\0' && Teltavan.Chr.IsWhiteOrCtrl(*p))
                p++;
            return p;
        }

        /// <summary>
        /// Advances to the first white space or control character at or after p, returning p
        /// unchanged if it already points at one.
        /// </summary>
        unsafe Char* NxtWhite(Char* p)
        {
            while (!Teltavan.Chr.IsWhiteOrCtrl(*p))
                p++;
            return p;
        }

        /// <summary>
        /// Moves q back over white space and control characters, never past p, and returns the new
        /// end.
        /// </summary>
        unsafe Char* EndWhite(Char* p, Char* q)
        {
            while (q != p && Teltavan.Chr.IsWhiteOrCtrl(*(q - 1)))
                q--;
            return q;
        }

        /// <summary>
        /// Creates the in-memory output and writes the BOM and header. The middle banner line is
        /// CommentChar, a space, the path padded to 66, the text AUTOMATIC GENERATED FILE with a
        /// space on each side, and CommentChar, giving 2+66+26+1 = 95 to match the banner width.
        /// The START label and the opening IF of the data block follow.
        /// </summary>
        void OpenDst()
        {
            mDst = new MemStream(8*1024);
            tDst = new Teltavan.File.Txt(mDst);
            tDst.BomWrite(BomDst);
            tDst.SetEncoding(
                Teltavan.File.Txt.BomCreateEncoding(BomDst, Teltavan.File.Ext.SystemANSICodePage));
            tDst.StartWrite();
            tDst.WriteLine(CommentRepeat);
            tDst.WriteLine(SpaceRepeat);
            tDst.WriteLine(CommentChar + " " + PathDst.PadRight(66) + " AUTOMATIC GENERATED FILE " + CommentChar);
            tDst.WriteLine(SpaceRepeat);
            tDst.WriteLine(CommentRepeat);
            tDst.WriteLine();
            tDst.WriteLine(AsmBase + "_START EQU $");
            tDst.WriteLine();
            tDst.WriteLine("  IF " + AsmBase + "_DATA");
            tDst.WriteLine();
        }

        void CloseDst()
        {
            // No data item in any source: the file is still produced, with no BOM and an empty
            // data block.
            if (mDst == null)
            {
                // No output yet, initialize.
                BomDst = Teltavan.File.Txt.BomCode.None;
                OpenDst();
            }
            else
            {
                // Flushes a partly filled last DB line.
                OutputEnd();
            }

            tDst.WriteLine();
            tDst.WriteLine("  ENDIF ;" + AsmBase + "_DATA");
            tDst.WriteLine();
            tDst.WriteLine(AsmBase + "_END EQU $");
            tDst.WriteLine(AsmBase + "_SIZE EQU $-" + AsmBase + "_START");
            tDst.WriteLine();

            // Print one label per line.
            for (Int32 i = 0; i < LabelList.Count; i++)
            {
                Label = LabelList[i];
                if (Label.Macro)
                {
                    // A macro label becomes a macro that invokes AsmBase_MACRO with its address
                    // and size, e.g. name MSG at 0x10 with 5 bytes and base TXT gives MSG MACRO,
                    // then TXT_MACRO TXT_START+H'0010',H'0005', then ENDM.
                    tDst.WriteLine(Label.Name + " MACRO");
                    tDst.WriteLine("  " + AsmBase + "_MACRO " + AsmBase + "_START+H'" + Label.Addr.ToString("X4")
                            + "',H'" + Label.Size.ToString("X4") + "'");
                    tDst.WriteLine("  ENDM");
                }
                else
                {
                    // A plain label becomes Name_ADDR and Name_SIZE equates written in four hex
                    // digits.
                    tDst.WriteLine(Label.Name + "_ADDR EQU " + AsmBase + "_START+H'" + Label.Addr.ToString("X4") + "'");
                    tDst.WriteLine(Label.Name + "_SIZE EQU H'" + Label.Size.ToString("X4") + "'");
                }
            }
            tDst.WriteLine();
            tDst.WriteLine(CommentRepeat);
            tDst.Flush();
            tDst.Dispose();
            tDst = null;

            mDst.Flush();
            // OpenOrCreate keeps an existing file so its bytes can be compared; a newly created
            // file is empty and so differs from any output.
            fDst = Teltavan.File.Ext.Open(
                PathDst, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            Teltavan.File.Ext.LimitFileSizeInt(fDst.Length);
            // The destination is rewritten only when its content differs, so an unchanged result
            // leaves the file as it is.
            if (!(Teltavan.File.Ext.IsEqualStreams(fDst, mDst)))
            {
                mDst.Position = 0;
                // The file is truncated before copying so that a longer old file leaves no
                // trailing bytes.
                fDst.SetLength(0);
                mDst.WriteTo(fDst);
            }
            mDst.Close();
            fDst.Close();
        }

        /// <summary>
        /// Called before every emitted item: it begins a new '  DB ' line when none is pending and
        /// otherwise adds the separating comma.
        /// </summary>
        void OutputStart()
        {
            if (OutputOffset <= 0)
            {
                OutputAsm.Append("  DB ");
                // The first item of the whole run opens the destination with the BOM of the file
                // it came from; later items must come from files with the same BOM. Files without
                // data lines are not checked.
                if (mDst == null)
                {
                    // No output yet, initialize.
                    BomDst = BomSrc;
                    OpenDst();
                }
                else
                {
                    if (BomDst != BomSrc)
                        throw new Teltavan.UserException("BOM mismatch.");
                }
            }
            else
            {
                OutputAsm.Append(',');
            }
        }

        void OutputEnd()
        {
            if (OutputOffset > 0)
            {
                // Checked before padding; a line of long expressions can reach the 200-character
                // limit.
                if (OutputAsm.Length >= OutputLineMax)
                    throw new Teltavan.UserException("Too long output line. Max "
                        + OutputLineMax + " allowed.");
                // Padding puts the comment at column OutputCmtPos. With eight H'XX' items a line
                // is 5+8*5+7 = 52 characters, exactly OutputCmtPos, so lines of byte literals
                // align.
                if (OutputAsm.Length < OutputCmtPos)
                    OutputAsm.Append(' ', OutputCmtPos - OutputAsm.Length);

                OutputAsm.Append(" ;0x");
                // Address of the line's first item: after eight items that end with OutputAddress
                // at 0x18, it prints 0010.
                OutputAsm.Append((OutputAddress - OutputOffset).ToString("X4"));
                OutputAsm.Append(' ');
                OutputCmt.Append(tDst.NewLine);
                tDst.Write(OutputAsm.ToString());
                tDst.Write(OutputCmt.ToString());
                OutputAsm.Length = 0;
                OutputCmt.Length = 0;
                OutputOffset = 0;
            }
        }

        void OutputByte(Byte b)    // Output single byte, formatted.
        {
            OutputStart();

            // Every byte counts toward the current label's size.
            Label.Size++;
            char c, d;
            Int32 v;

            OutputAsm.Append("H'");
            // Hex digits are computed arithmetically: 10..15 plus 55 gives 'A'..'F' and 0..9 plus
            // 48 gives '0'..'9', so 0x3C gives '3' and 'C'.
            v = (b >> 4) & (0x0F);
            c = (char)(v >= 10 ? v + 55 : v + 48);
            OutputAsm.Append(c);
            v = (b) & (0x0F);
            d = (char)(v >= 10 ? v + 55 : v + 48);
            OutputAsm.Append(d);
            OutputAsm.Append('\'');
            // The comment column shows printable ASCII as itself. Control bytes, bytes above 126
            // and the backslash use C escapes, or \xHH built from the digits above, e.g. 0x1B
            // shows as \x1B.
            if (b < 32 || b > 126 || b == '\\')
            {
                OutputCmt.Append('\\');
                switch (b)
                {
                    case (byte)'\a':
                        OutputCmt.Append('a');
                        break;
                    case (byte)'\b':
                        OutputCmt.Append('b');
                        break;
                    case (byte)'\f':
                        OutputCmt.Append('f');
                        break;
                    case (byte)'\n':
                        OutputCmt.Append('n');
                        break;
                    case (byte)'\r':
                        OutputCmt.Append('r');
                        break;
                    case (byte)'\t':
                        OutputCmt.Append('t');
                        break;
                    case (byte)'\v':
                        OutputCmt.Append('v');
                        break;
                    case (byte)'\\':
                        OutputCmt.Append('\\');
                        break;
                    default:
                        OutputCmt.Append('x');
                        OutputCmt.Append(c);
                        OutputCmt.Append(d);
                        break;
                }
            }
            else
            {
                OutputCmt.Append((Char)b);
            }
            OutputAddress++;
            // A line holds OutputBytesPerLine items and is flushed as soon as it is full.
            if (++OutputOffset >= OutputBytesPerLine)
                OutputEnd();
        }

        void OutputString(String Str)   // Output string.
        {
            // Encodes in chunks of EncCharBufSize characters so each chunk's bytes fit in
            // EncByteBuffer. Flush is false so encoder state carries across chunk boundaries, and
            // Reset afterwards keeps one string from affecting the next. With a chunk size of
            // 1536, a 2000-character string is converted as 1536 and then 464 characters.
            Int32 EncCharCount = EncCharBufSize;
            Int32 StrCount = Str.Length;
            Int32 i = 0;
            while (StrCount > 0)
            {
                // The last chunk may be shorter than the buffer.
                if (StrCount < EncCharBufSize)
                    EncCharCount = StrCount;
                Str.CopyTo(i, EncCharBuffer, 0, EncCharCount);
                i += EncCharCount;
                StrCount -= EncCharCount;
                Int32 ByteCount = OutputEncoder.GetBytes(EncCharBuffer, 0, EncCharCount, EncByteBuffer, 0, false);
                for (Int32 j = 0; j < ByteCount; j++)
                {
                    OutputByte(EncByteBuffer[j]);
                }
            }
            OutputEncoder.Reset();
        }

        /// <summary>
        /// Emits one DB item holding an expression for the assembler to evaluate; its byte value is
        /// unknown here, so the comment column shows '.' for it.
        /// </summary>
        void OutputExpr(String Expr)   // Output expression.
        {
            OutputStart();

            Int32 l = Expr.Length;
            Label.Size++;
            OutputAsm.Append(Expr);
            OutputCmt.Append('.');
            OutputAddress++;
            if (++OutputOffset >= OutputBytesPerLine)
                OutputEnd();
        }

        /// <summary>
        /// Sets fixed MPASM formatting: ';' comments, 95-wide banners and eight items per DB line.
        /// </summary>
        void AssemblerInit()
        {
            CommentChar = ';';
            CommentRepeat = new String(CommentChar, 95);
            SpaceRepeat = CommentChar + new String(' ', 93) + CommentChar;
            LabelList = new List<AsmLabel>(256);

            LineString = new StringBuilder(256);
            OutputAsm = new StringBuilder(256);
            OutputCmt = new StringBuilder(64);
            OutputBytesPerLine = 8;
            OutputLineMax = 200;
            // 4 + 6*8 = 52, the width of a full line of eight byte literals.
            OutputCmtPos = 4 + 6 * OutputBytesPerLine;

            // String items are always encoded with the system ANSI code page (BomCode.None),
            // whatever the source file's encoding.
            OutputEncoding = Teltavan.File.Txt.BomCreateEncoding(
                Teltavan.File.Txt.BomCode.None, Teltavan.File.Ext.SystemANSICodePage);
            OutputEncoder = OutputEncoding.GetEncoder();
            // Dividing by the worst-case bytes per character means a full chunk encodes to at most
            // EncByteBufSize bytes.
            EncCharBufSize = EncByteBufSize / OutputEncoding.GetMaxByteCount(1);
            EncByteBuffer = new byte[EncByteBufSize];
            EncCharBuffer = new char[EncCharBufSize];
        }

        /// <summary>
        /// One source argument split into a directory and a file mask.
        /// </summary>
        private class CPathSrc
        {
            public String PathDir;
            public String PathMask;
        }

        /// <summary>
        /// One output label: Addr is its offset from AsmBase_START, Size counts the bytes and
        /// expression items emitted under it, and Macro selects MACRO output instead of EQU output.
        /// </summary>
        class AsmLabel
        {
            public Boolean Macro;
            public String Name;
            public Int32 Addr;
            public Int32 Size;
        };

        /// <summary>
        /// Reads arguments in a fixed order: assembler name, mark, base name, destination, then one
        /// or more source masks. Empty arguments and ones starting with '/' are rejected, and the
        /// error gives the argument's position, e.g. Error in argument #3 followed by the quoted
        /// text.
        /// </summary>
        private void StartUp()
        {
            Int32 nArgs, nCntArgs;
            String szArg;
            Int32 nLenArg;
            CPathSrc Cp;

            nArgs = 0;
            nCntArgs = 0;
            PathSrc = new List<CPathSrc>(8);

            while ((szArg = EVVETIA.Args.GetNext()) != null)
            {
                nArgs++;
                nLenArg = szArg.Length;
                if (nLenArg <= 0 || szArg[0] == '/')
                    goto InvlArg;
                switch (nCntArgs)
                {
                    case 0: // Assembler
                        if (!ParseAssembler(szArg))
                            goto InvlArg;
                        break;
                    case 1: // Assembler Mark
                        if (!Teltavan.Str.IsValidString(szArg, Teltavan.Chr.IsWhiteOrCtrlExS, 0, 32))
                            goto InvlArg;
                        AsmMark = szArg;
                        break;
                    case 2: // Assembler Base
                        if (!Teltavan.Str.IsValidString(szArg, Teltavan.Chr.IsWhiteOrCtrl, 0, 32))
                            goto InvlArg;
                        AsmBase = szArg;
                        break;
                    case 3: // Destination.
                        PathDst = szArg;
                        if (!Teltavan.File.Parse.CheckPathForName(ref PathDst, true, true))
                            goto InvlArg;
                        break;
                    default:    // Source.
                        Cp = new CPathSrc();
                        if (!Teltavan.File.Parse.SplitPathForDir(szArg, out Cp.PathDir, out Cp.PathMask,
                            true, true))
                            goto InvlArg;
                        PathSrc.Add(Cp);
                        break;
                }
                nCntArgs++;
                continue;
                InvlArg:
                //Error in argument # n: "...".
                szArg = "Error in argument #" + nArgs + " \"" + szArg + "\".";
                throw new Teltavan.UserException(szArg);
            }
            PathSrc.TrimExcess();
            // Fewer than five arguments leaves PathSrc empty, which fails here.
            if (PathSrc.Count < 1)
            {
                szArg = "Missing arguments.";
                throw new Teltavan.UserException(szArg);
            }
            return;
        }

        /// <summary>
        /// Accepts only MPASM, in any letter case.
        /// </summary>
        Boolean ParseAssembler(String Argument)
        {
            String A = Argument.ToUpperInvariant();
            if (A == "MPASM")
                return true;
            return false;
        }
    }

}
