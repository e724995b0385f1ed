/*
 * Drives the command-line tool through an Exe helper, with one xUnit fact per command. Each fact
 * writes input files next to the paths that x.P resolves, passes a command line to x.Run, and
 * checks the exit code it returns along with the text captured in x.Out or the files produced. The
 * assertions treat Out as holding only the latest run's output, so each output check must follow
 * the run it belongs to. Success is exit code 0, argument or input errors are 255 with a one-line
 * message, and compare returns 1 on a mismatch.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EVVETIA.Tests
{
    public class TextCommandTests
    {
        [Fact]
        public void AsmdataWritesTheIncludeAndLeavesAnUnchangedOne()
        {
            using (var x = new Exe())
            {
                // The first ;DATA line names a table, which gives MYTAB_ADDR and MYTAB_SIZE. The
                // unnamed second line adds to that same table. The size is 5 because 1,2,0x41 is
                // three DB bytes and 0x1234 as DW adds two, written low byte first as 34,12.
                x.Write("t.asm", ";DATA MYTAB DB 1,2,0x41\r\n;DATA DW 0x1234\r\n");
                Assert.Equal(0, x.Run("asmdata MPASM ;DATA BASE out.inc t.asm"));
                string inc = x.Read("out.inc");
                Assert.Contains("DB H'01',H'02',H'41',H'34',H'12'", inc);
                Assert.Contains("MYTAB_ADDR EQU BASE_START+H'0000'", inc);
                Assert.Contains("MYTAB_SIZE EQU H'0005'", inc);
                // The include is backdated, then the command runs again on identical input; the
                // timestamp must stay unchanged, so an include whose content would not change is
                // not rewritten.
                File.SetLastWriteTimeUtc(x.P("out.inc"), new DateTime(2020, 1, 1));
                Assert.Equal(0, x.Run("asmdata MPASM ;DATA BASE out.inc t.asm"));
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(x.P("out.inc")));
                // An unnamed DB line with no named table before it fails with 255 and a
                // file-and-line error.
                x.Write("bad.asm", ";DATA DB 1\r\n");
                Assert.Equal(255, x.Run("asmdata MPASM ;DATA BASE out.inc bad.asm"));
                Assert.Contains("Error in file \"bad.asm\" on line 1:", x.Out);
            }
        }

        [Fact]
        public void AsmdataCountsAnExpressionAsTheBytesOfItsType()
        {
            using (var x = new Exe())
            {
                // Size 0x0A traced: 1,2,0x41 is 3 bytes, "Hi\n" adds 3 because the escape counts
                // as one byte, 0x1234 adds 2, and LOW(x) adds 2 more, since an expression on a DW
                // line is counted at the width of DW.
                x.Write("t.asm", ";DATA MYTAB DB 1,2,0x41,\"Hi\\n\"\r\n;DATA DW 0x1234, LOW(x)\r\n");
                Assert.Equal(0, x.Run("asmdata MPASM ;DATA BASE out.inc t.asm"));
                Assert.Contains("MYTAB_SIZE EQU H'000A'", x.Read("out.inc"));
                // An expression is not evaluated but emitted as one shift-and-mask term per byte,
                // low byte first.
                Assert.Contains("((LOW(x))>>H'00')&H'FF',((LOW(x))>>H'08')&H'FF'", x.Read("out.inc"));
            }
        }

        [Fact]
        public void TextprocDefinesIncludesAndSubstitutes()
        {
            using (var x = new Exe())
            {
                x.Write("inc.txt", "#define WHO World\r\n");
                // WHO comes only through the #include, and X comes only from the command line, so
                // the #ifdef branch differs between the two runs.
                x.Write("tp.txt", "#include \"inc.txt\"\r\nHello #WHO#\r\n#ifdef X\r\nx is #X#\r\n#else\r\nno x\r\n#endif\r\n");
                Assert.Equal(0, x.Run("textproc tp.txt out.txt X=1"));
                Assert.Equal("Hello World\r\nx is 1\r\n", x.Read("out.txt"));
                // CON sends the output to the console, where Out captures it; without X=1 the
                // #else branch is taken.
                Assert.Equal(0, x.Run("textproc tp.txt CON"));
                Assert.Equal("Hello World\nno x", x.Out.Trim().Replace("\r", ""));
                x.Write("bad.txt", "#endif\r\n");
                Assert.Equal(255, x.Run("textproc bad.txt CON"));
                Assert.Contains("\"endif\" without \"if\".", x.Out);
            }
        }

        [Fact]
        public void TxtcodeConvertsAndListsCodePages()
        {
            using (var x = new Exe())
            {
                // The two high bytes have no BOM in front of them, so detection reports None.
                File.WriteAllBytes(x.P("ansi.txt"), new byte[] { (byte)'G', (byte)'r', 0xFC, 0xDF, (byte)'e' });
                Assert.Equal(0, x.Run("txtcode ansi.txt"));
                Assert.Equal("Detected BOM in \"ansi.txt\" = None", x.Out.Trim());
                Assert.Equal(0, x.Run("txtcode /OUTF8 ansi.txt u.txt"));
                // /OUTF8 writes the BOM EF BB BF and re-encodes each high byte as two bytes, so 5
                // input bytes become 10.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'G', (byte)'r', 0xC3, 0xBC, 0xC3, 0x9F, (byte)'e' }, File.ReadAllBytes(x.P("u.txt")));
                // Using one file as both input and output fails with a sharing violation before
                // anything is written, so u.txt keeps its 10 bytes.
                Assert.Equal(255, x.Run("txtcode u.txt u.txt"));
                Assert.StartsWith("Sharing violation", x.Out);
                Assert.Equal(10, new FileInfo(x.P("u.txt")).Length);
                // Converting back to 1252 with /N must reproduce the BOM-less original byte for
                // byte.
                Assert.Equal(0, x.Run("txtcode /IUTF8 /O1252 /N u.txt back.txt"));
                Assert.Equal(File.ReadAllBytes(x.P("ansi.txt")), File.ReadAllBytes(x.P("back.txt")));
                // /C lists one code page per line as its number and a tab, and marks the system
                // ANSI and OEM pages; these checks assume a system whose pages are 1252 and 437.
                Assert.Equal(0, x.Run("txtcode /C"));
                Assert.Matches("(?m)^1252\\t.*\\(Current system Windows ANSI code page\\)", x.Out);
                Assert.Matches("(?m)^437\\t.*\\(Current system OEM code page\\)", x.Out);
            }
        }

        [Fact]
        public void ChartabShowsWhatEachByteDecodesTo()
        {
            using (var x = new Exe())
            {
                // Each row gives the byte in decimal and hex, the decoded character, and its code
                // point; byte 128 in 1252 decodes to U+20AC.
                Assert.Equal(0, x.Run("chartab 1252"));
                Assert.Matches("(?m)^128 +0x80 +\u20AC +0x20AC", x.Out);
                Assert.Equal(0, x.Run("chartab /P 1252"));
                Assert.Contains("public static class CodePage1252", x.Out);
                Assert.Contains("'\\u20AC', // 0x80", x.Out);
                // /P emits a C# class with one char literal per byte. Code page 37 is EBCDIC, so
                // 0x7D and 0xE0 decode to U+0027 and U+005C, unlike ASCII.
                Assert.Equal(0, x.Run("chartab /P 37"));
                Assert.Contains("'\\u0027', // 0x7D", x.Out);
                Assert.Contains("'\\u005C', // 0xE0", x.Out);
                // A code page the system lacks fails with 255.
                Assert.Equal(255, x.Run("chartab 77777"));
                Assert.Equal("The code page 77777 does not exist in this system.", x.Out.Trim());
            }
        }

        [Fact]
        public void BytepatchPatchesAtOffsetAndBySearch()
        {
            using (var x = new Exe())
            {
                x.Write("bp.bin", "abcdef");
                // 1=0x41,0x42 writes at offset 1, turning "abcdef" into "aABdef". The search form
                // then replaces 0x65 with 0x45, and @1 requires exactly one match, giving
                // "aABdEf".
                Assert.Equal(0, x.Run("bytepatch /Q bp.bin 1=0x41,0x42 0=0x65:0x45@1"));
                Assert.Equal("aABdEf", x.Read("bp.bin"));
                // 0x41 occurs once in the patched file, but @2 demands two matches, so the run
                // fails and the file is left unchanged.
                Assert.Equal(255, x.Run("bytepatch /Q bp.bin 0=0x41:0x42@2"));
                Assert.Equal("Found matches is not 2.", x.Out.Trim());
                Assert.Equal("aABdEf", x.Read("bp.bin"));
            }
        }

        [Fact]
        public void CompareListsDifferingOffsets()
        {
            using (var x = new Exe())
            {
                x.Write("c1.bin", "abcdef");
                x.Write("c2.bin", "abXdef");
                // Only offset 2 differs, 0x63 against 0x58, so compare exits with 1 and prints the
                // offset followed by both bytes in hex.
                Assert.Equal(1, x.Run("compare c1.bin c2.bin"));
                Assert.Contains("00000002  63  58", x.Out);
                Assert.Contains("1 mismatches within range.", x.Out);
                // /B3 moves the compared range past offset 2, so the files count as equal and the
                // exit code is 0.
                Assert.Equal(0, x.Run("compare /B3 c1.bin c2.bin"));
                Assert.Contains("Files equal within range.", x.Out);
            }
        }

        [Fact]
        public void TextmakeFormatsBytesLinesAndPixels()
        {
            using (var x = new Exe())
            {
                x.Write("tm.bin", "AB");
                // Output traced: "d = {8}{0}" gives "d = {" and a line break, so {8} and {9} print
                // braces and {0} a line break. Each byte goes through 0x{11:X2}, the bytes are
                // joined by ", ", and the footer gives "};".
                Assert.Equal(0, x.Run("textmake tm.bin CON \"d = {8}{0}\" \"  \" 0x{11:X2} \", \" {0} \"{9};{0}\""));
                Assert.Equal("d = {\r\n0x41, 0x42};", x.Out.Trim());
                x.Write("l.txt", "one\r\ntwo\r\n");
                // With /PLINES each text line is an item and {11} is its text. [ is the header and
                // ] the footer, while ( and ) enclose the item format <{11}> and the separator
                // ",".
                Assert.Equal(0, x.Run("textmake /PLINES l.txt out.txt [ ( <{11}> , ) ]"));
                Assert.Equal("[<one>,<two>]", x.Read("out.txt"));
                // A 2×1 24-bit bitmap gives known pixel values to trace.
                using (var bmp = new System.Drawing.Bitmap(2, 1, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    bmp.SetPixel(0, 0, System.Drawing.Color.FromArgb(1, 2, 3));
                    bmp.SetPixel(1, 0, System.Drawing.Color.FromArgb(4, 5, 6));
                    bmp.Save(x.P("p.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                }
                // {14} and {15} are width and height, and /PBMP8 yields each pixel's bytes in BMP
                // order, blue, green, red, so (1,2,3) prints as 03,02,01.
                Assert.Equal(0, x.Run("textmake /PBMP8 p.bmp CON {14}x{15}: ( {11:X2} , ) ."));
                Assert.Equal("2x1:03,02,01,06,05,04.", x.Out.Trim());
            }
        }

        [Fact]
        public void NumberlistCountsUpFromATemplate()
        {
            using (var x = new Exe())
            {
                // Counting keeps the template's three-digit width, so 4 numbers from 098 run
                // through 101.
                Assert.Equal(0, x.Run("numberlist 098 4"));
                Assert.Equal("098\n099\n100\n101", x.Out.Trim().Replace("\r", ""));
                // /H counts in hex and keeps lower case, so a0f plus one carries to a10.
                Assert.Equal(0, x.Run("numberlist a0f 2 /H"));
                Assert.Equal(new[] { "a0f", "a10" }, x.Out.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
                // A count of 0 is rejected; arguments are numbered after the command name.
                Assert.Equal(255, x.Run("numberlist 1 0"));
                Assert.Equal("Error in argument #2 \"0\".", x.Out.Trim());
            }
        }

        [Fact]
        public void DaynumberConvertsADate()
        {
            using (var x = new Exe())
            {
                // One day is shown in several numberings; its ISO week belongs to the previous ISO
                // year, and its MJD is 2400001 below its JDN.
                Assert.Equal(0, x.Run("daynumber date 2000-01-01"));
                Assert.Contains("Week: 1999-W52-6 Saturday", x.Out);
                Assert.Contains("JDN: 2451545", x.Out);
                Assert.Contains("MJD: 51544", x.Out);
                // /C prints the same fields on one space-separated line.
                Assert.Equal(0, x.Run("daynumber mjd 51544 /C"));
                Assert.Equal("2000 01 01 1999 52 6 001 730119", x.Out.Trim());
                // Week 60 does not exist, so the week form is rejected.
                Assert.Equal(255, x.Run("daynumber week 2000-60-1"));
                Assert.Equal("Invalid \"Week\" format: 2000-60-1", x.Out.Trim());
            }
        }

        [Fact]
        public void DaynumberStopsAtTheLastDayItCanConvert()
        {
            using (var x = new Exe())
            {
                // Each pair pins one numbering's upper bound with the last accepted value and the
                // next one, which fails with 255. The bounds differ by fixed offsets; the JDN
                // limit, for example, is 2400001 above the MJD limit.
                Assert.Equal(0, x.Run("daynumber xdn 1753163999"));
                Assert.Contains("Date: 2400000-12-31", x.Out);
                Assert.Equal(255, x.Run("daynumber xdn 1753164000"));
                Assert.Equal("Invalid \"XDN\" number: 1753164000", x.Out.Trim());
                Assert.Equal(0, x.Run("daynumber jdn 878303425"));
                Assert.Equal(255, x.Run("daynumber jdn 878303426"));
                Assert.Equal(0, x.Run("daynumber rdn 876581999"));
                Assert.Equal(255, x.Run("daynumber rdn 876582000"));
                Assert.Equal(0, x.Run("daynumber win 875997611"));
                Assert.Equal(255, x.Run("daynumber win 875997612"));
                Assert.Equal(0, x.Run("daynumber mjd 875903424"));
                Assert.Equal(255, x.Run("daynumber mjd 875903425"));
            }
        }

        [Fact]
        public void PwdgenFollowsThePattern()
        {
            using (var x = new Exe())
            {
                // Pattern letters choose each character's class: D is a digit, L a lower-case
                // letter, H an upper-case hex digit, and V a lower-case vowel or y. 5 is the
                // number of passwords.
                Assert.Equal(0, x.Run("pwdgen DDLLHV 5"));
                var lines = x.Out.Trim().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(5, lines.Length);
                foreach (var l in lines)
                    Assert.Matches("^[0-9]{2}[a-z]{2}[A-F0-9][aeiouy]$", l);
                // A bare number is a length, and the characters come from digits and both letter
                // cases.
                Assert.Equal(0, x.Run("pwdgen 12 1"));
                Assert.Matches("^[0-9a-zA-Z]{12}$", x.Out.Trim());
            }
        }

        [Fact]
        public void ValidargAndTestTellByExitCode()
        {
            using (var x = new Exe())
            {
                // With a first argument of 1, an argument containing a space fails, while with 0
                // it passes. The second number caps the length, so abc fails against 2.
                Assert.Equal(0, x.Run("validarg 1 10 ab cd"));
                Assert.Equal(255, x.Run("validarg 1 10 ab \"a b\""));
                Assert.Equal("Error in argument #4 \"a b\".", x.Out.Trim());
                Assert.Equal(0, x.Run("validarg 0 10 \"a b\""));
                Assert.Equal(255, x.Run("validarg 0 2 abc"));
                // test returns its argument, decimal or 0x hex, as the exit code, and non-numeric
                // input gives 255.
                Assert.Equal(7, x.Run("test 7"));
                Assert.Equal(16, x.Run("test 0x10"));
                Assert.Equal(255, x.Run("test abc"));
                Assert.Equal("Error in argument #1 \"abc\".", x.Out.Trim());
            }
        }

        [Fact]
        public void FiletestWritesAndKeepsTheFile()
        {
            using (var x = new Exe())
            {
                // A size of 1 writes 1 << 20 bytes, and the file stays after the run. A third
                // argument gives a count of files, numbered after the base name.
                Assert.Equal(0, x.Run("filetest ft.bin 1"));
                Assert.Contains("File size   = 1.00 MB", x.Out);
                Assert.Equal(1 << 20, new FileInfo(x.P("ft.bin")).Length);
                Assert.Equal(0, x.Run("filetest ft.bin 1 2"));
                Assert.True(File.Exists(x.P("ft1.bin")) && File.Exists(x.P("ft2.bin")));
            }
        }

        [Fact]
        public void CmdverifyChecksVariablesFoldersAndFiles()
        {
            using (var x = new Exe())
            {
                x.Write("f.txt", "");
                // /M creates the named directory, as the Directory.Exists check shows.
                Assert.Equal(143, x.Run("cmdverify 0 /V /EPATH /D" + x.Dir + " /F" + x.P("f.txt") + " /M" + x.P("made")));
                Assert.Contains("Verified defined environment variable: PATH=", x.Out);
                Assert.True(Directory.Exists(x.P("made")));
                // An undefined variable after /E fails with 255 and names the variable.
                Assert.Equal(255, x.Run("cmdverify 0 /Enosuchvar"));
                Assert.Equal("Missing environment variable \"nosuchvar\".", x.Out.Trim());
            }
        }

        [Fact]
        public void CultureShowsTheSettingsOfOne()
        {
            using (var x = new Exe())
            {
                Assert.Equal(0, x.Run("culture de-DE"));
                Assert.Contains("Number Decimal Separator: \",\"", x.Out);
                Assert.Contains("* Gregorian", x.Out);
            }
        }

        [Fact]
        public void CultureNamesANeutralCulturesLanguage()
        {
            using (var x = new Exe())
            {
                Assert.Equal(0, x.Run("culture de"));
                Assert.Contains("Three Letter ISO Name: deu", x.Out);
                Assert.Contains("Two Letter ISO Name: de", x.Out);
            }
        }

        [Fact]
        public void CultureListsSpecificOrNeutralCultures()
        {
            using (var x = new Exe())
            {
                // The quotes pass * as one literal argument. Plain listing shows only specific
                // cultures and /N only neutral ones, so de-DE and de each appear in just one list.
                Assert.Equal(0, x.Run("culture \"*\""));
                Assert.Matches("(?m)^de-DE\t", x.Out);
                Assert.DoesNotMatch("(?m)^de\t", x.Out);
                Assert.Equal(0, x.Run("culture /N \"*\""));
                Assert.Matches("(?m)^de\t", x.Out);
                Assert.DoesNotMatch("(?m)^de-DE\t", x.Out);
            }
        }

        [Fact]
        public void LogAppendsStampedLinesAndCutsABigFile()
        {
            using (var x = new Exe())
            {
                // Each entry gets a timestamp prefix. Only the first line may start with a BOM,
                // which appears when the file is created.
                Assert.Equal(0, x.Run("log l.log \"first entry\""));
                Assert.Equal(0, x.Run("log l.log second /Z0"));
                var lines = x.Read("l.log").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(2, lines.Length);
                Assert.Matches("^\uFEFF?\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d first entry$", lines[0]);
                Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d second$", lines[1]);
                var big = new StringBuilder();
                for (int i = 0; i < 300; i++) big.Append("line " + i.ToString("D3") + "\r\n");
                x.Write("big.log", big.ToString());
                Assert.Equal(0, x.Run("log big.log last /S1"));
                string cut = x.Read("big.log");
                Assert.True(cut.Length < 1024);
                Assert.StartsWith("line ", cut.TrimStart('\uFEFF'));
                Assert.Contains("line 299\r\n", cut);
                Assert.DoesNotContain("line 000", cut);
                Assert.EndsWith(" last\r\n", cut);
                // A size limit of 0 is rejected as argument #3.
                Assert.Equal(255, x.Run("log big.log x /S0"));
                Assert.Equal("Error in argument #3 \"/S0\".", x.Out.Trim());
            }
        }

        [Fact]
        public void DatetimePrintsAFixedFormat()
        {
            using (var x = new Exe())
            {
                // /Z0 gives UTC output, as the comparison with DateTime.UtcNow shows; the quoted
                // argument is a .NET custom format string.
                Assert.Equal(0, x.Run("datetime \"yyyy'-'MM\" /Z0"));
                Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), x.Out.Trim());
                Assert.Equal(0, x.Run("datetime L0 /Z0"));
                Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d$", x.Out.Trim());
                Assert.Equal(255, x.Run("datetime L0 /Z99"));
                Assert.Equal("Error in argument #2 \"/Z99\".", x.Out.Trim());
                // A lone % is an invalid .NET format, and the exception message is printed as it
                // stands.
                Assert.Equal(255, x.Run("datetime %"));
                Assert.Equal("Input string was not in a correct format.", x.Out.Trim());
            }
        }
    }
}
