using System;
using System.IO;
using Xunit;

namespace EVVETIA.Tests
{
    public class FileCommandTests
    {
        /// <summary>
        /// Sets the write time to 2020-01-01 10:00 UTC plus the given days; Age(p, 3) gives
        /// 2020-01-04 10:00 UTC.
        /// </summary>
        static void Age(string path, int days)
        {
            File.SetLastWriteTimeUtc(path, new DateTime(2020, 1, 1, 10, 0, 0, DateTimeKind.Utc).AddDays(days));
        }

        [Fact]
        public void MirrorCopiesNewFilesKeepsTimesAndDeletesExtras()
        {
            using (var x = new Exe())
            {
                x.Write("master/a.txt", "a");
                x.Write("master/sub/b.txt", "b");
                x.Write("master/skip.txt", "s");
                x.Write("slave/extra.txt", "e");
                Age(x.P("master/a.txt"), 0);
                File.SetAttributes(x.P("master/sub/b.txt"), FileAttributes.ReadOnly);
                // skip.txt is left out of the copy, and /D removes extra.txt, which has no
                // counterpart in master.
                Assert.Equal(0, x.Run("mirror master slave skip.txt /D"));
                Assert.Equal("b", x.Read("slave/sub/b.txt"));
                Assert.Equal(FileAttributes.ReadOnly, File.GetAttributes(x.P("slave/sub/b.txt")) & FileAttributes.ReadOnly);
                Assert.False(File.Exists(x.P("slave/extra.txt")));
                Assert.False(File.Exists(x.P("slave/skip.txt")));
                Assert.Equal(File.GetLastWriteTimeUtc(x.P("master/a.txt")), File.GetLastWriteTimeUtc(x.P("slave/a.txt")));
                // A second run finds everything current and copies nothing.
                Assert.Equal(0, x.Run("mirror master slave skip.txt /D"));
                Assert.Contains("0 files and 0 bytes copied", x.Out);
                // 255 is the exit code for a usage error in every test here.
                Assert.Equal(255, x.Run("mirror master slave /D /C"));
                Assert.Equal("Only one of the options /c, /d and /a may be used.", x.Out.Trim());
            }
        }

        [Fact]
        public void CompdirReportsMismatchesAsBits()
        {
            using (var x = new Exe())
            {
                x.Write("d1/a.txt", "same");
                x.Write("d1/sub/b.txt", "abc");
                x.Write("d1/gone.txt", "g");
                x.Write("d2/a.txt", "same");
                x.Write("d2/sub/b.txt", "abd");
                x.Write("d2/new.txt", "n");
                // Each finding sets its own bit, #n setting 1 << (n - 1): 0x01 | 0x10 | 0x20 =
                // 0x31. Without /C contents are not compared, so the 0x10 bit for sub\b.txt drops
                // out.
                Assert.Equal(0x01 | 0x10 | 0x20, x.Run("compdir d1 d2 /C"));
                // Paths in the output use backslashes even on this host.
                Assert.Contains("#1 Does not exist: d1\\gone.txt", x.Out);
                Assert.Contains("#5 Not equal: d1\\sub\\b.txt", x.Out);
                Assert.Contains("#6 Extra file: d2\\new.txt", x.Out);
                Assert.Equal(0x01 | 0x20, x.Run("compdir d1 d2"));
            }
        }

        [Fact]
        public void DelallListsAndDeletesInSubfolders()
        {
            using (var x = new Exe())
            {
                x.Write("base/a.bak", "");
                x.Write("base/sub/c.bak", "");
                x.Write("base/keep.txt", "");
                x.Write("base/old/x.txt", "");
                // Without /X the matches are only listed and stay on disk.
                Assert.Equal(0, x.Run("delall base \"/F*.bak\" /S"));
                Assert.Contains("base\\sub\\c.bak", x.Out);
                Assert.True(File.Exists(x.P("base/sub/c.bak")));
                // /Dold also removes the folder named old. keep.txt matches no mask and stays.
                Assert.Equal(0, x.Run("delall base \"/F*.bak\" /Dold /S /X"));
                Assert.False(File.Exists(x.P("base/sub/c.bak")));
                Assert.False(Directory.Exists(x.P("base/old")));
                Assert.True(File.Exists(x.P("base/keep.txt")));
                Assert.Equal(255, x.Run("delall base"));
                Assert.Equal("No masks. At least one mask must be on the command line.", x.Out.Trim());
            }
        }

        [Fact]
        public void DosftimeRoundsTimesOffTheGrid()
        {
            using (var x = new Exe())
            {
                x.Write("d/sub/a.txt", "a");
                // Second 01 is off the two-second grid.
                File.SetLastWriteTimeUtc(x.P("d/sub/a.txt"), new DateTime(2020, 1, 1, 10, 0, 1, DateTimeKind.Utc));
                // Without /X the file is only listed.
                Assert.Equal(0, x.Run("dosftime \"d\\*\" /S"));
                Assert.Contains("d\\sub\\a.txt", x.Out);
                var read = new DateTime(2020, 5, 5, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastAccessTimeUtc(x.P("d/sub/a.txt"), read);
                // /X moves the write time to an even second. The access time set just before must
                // come through unchanged.
                Assert.Equal(0, x.Run("dosftime \"d\\*\" /S /A /X"));
                Assert.Equal(0, File.GetLastWriteTimeUtc(x.P("d/sub/a.txt")).Second % 2);
                Assert.Equal(read, File.GetLastAccessTimeUtc(x.P("d/sub/a.txt")));
                // Once the time is on the grid, nothing is listed.
                Assert.Equal(0, x.Run("dosftime \"d\\*\" /S"));
                Assert.Equal("", x.Out.Trim());
            }
        }

        [Fact]
        public void FilesAddsTheNewNames()
        {
            using (var x = new Exe())
            {
                x.Write("f/one.txt", "");
                x.Write("f/two.txt", "");
                // Files.txt lists one.txt only, so two.txt is reported and appended.
                x.Write("f/Files.txt", "one.txt  the first\r\n");
                Assert.Equal(0, x.Run("files f"));
                Assert.Equal("Missing: two.txt", x.Out.Trim());
                Assert.Contains("two.txt ", x.Read("f/Files.txt"));
                // With two.txt now in the list, nothing is missing.
                Assert.Equal(0, x.Run("files f"));
                Assert.Equal("", x.Out.Trim());
            }
        }

        [Fact]
        public void RencaseRenamesOnlyWithX()
        {
            using (var x = new Exe())
            {
                x.Write("r/ABC.TXT", "");
                x.Write("r/Sub/DEF.TXT", "");
                // Without /X names are only listed, and the files keep their upper-case names.
                Assert.Equal(0, x.Run("rencase /L /S \"r\\*\""));
                Assert.Contains("r\\Sub\\DEF.TXT", x.Out);
                Assert.True(File.Exists(x.P("r/ABC.TXT")));
                Assert.Equal(0, x.Run("rencase /L /S /X \"r\\*\""));
                Assert.True(File.Exists(x.P("r/abc.txt")));
                Assert.True(File.Exists(x.P("r/Sub/def.txt")));
                Assert.Equal(255, x.Run("rencase /S \"r\\*\""));
                Assert.Equal("One of option /l or /u must be used.", x.Out.Trim());
            }
        }

        [Fact]
        public void TouchSetsDateTimeOrAReferenceFilesTimes()
        {
            using (var x = new Exe())
            {
                x.Write("t/a.txt", "");
                x.Write("t/s/b.txt", "");
                x.Write("ref.txt", "");
                Age(x.P("ref.txt"), 3);
                // DateTime equality ignores Kind, so 12:30 is compared by ticks with the UTC write
                // time.
                Assert.Equal(0, x.Run("touch /S /D2020-05-06 /T1230 \"t\\*\""));
                Assert.Equal(new DateTime(2020, 5, 6, 12, 30, 0), File.GetLastWriteTimeUtc(x.P("t/s/b.txt")));
                // /F takes its time from ref.txt, three days past the Age base.
                Assert.Equal(0, x.Run("touch /Fref.txt \"t\\a.txt\""));
                Assert.Equal(File.GetLastWriteTimeUtc(x.P("ref.txt")), File.GetLastWriteTimeUtc(x.P("t/a.txt")));
                Assert.Equal(255, x.Run("touch /Fnone.txt \"t\\*\""));
                Assert.Equal("Missing file \"none.txt\".", x.Out.Trim());
            }
        }

        [Fact]
        public void TrimStripsTrailingBlanks()
        {
            using (var x = new Exe())
            {
                // Both spaces and tabs are trimmed, and CRLF endings are kept.
                x.Write("t/x.txt", "a  \r\nb\t\r\n");
                x.Write("t/s/y.txt", "c   \r\n");
                Assert.Equal(0, x.Run("trim /S \"t\\*.txt\""));
                Assert.Equal("a\r\nb\r\n", x.Read("t/x.txt"));
                Assert.Equal("c\r\n", x.Read("t/s/y.txt"));
            }
        }

        [Fact]
        public void CondListsCopiesAndDeletesByCounterpart()
        {
            using (var x = new Exe())
            {
                x.Write("c1/a.txt", "a");
                x.Write("c1/b.txt", "b");
                x.Write("c1/s/d.txt", "d");
                x.Write("c2/a.txt", "");
                x.Write("c2/s/d.txt", "");
                // Only files with a counterpart in c2 are listed, and b.txt has none. /S reaches
                // s\d.txt.
                Assert.Equal(0, x.Run("cond list \"c1\\*.txt\" ifexist c2 /S"));
                Assert.Contains("c1\\a.txt", x.Out);
                Assert.DoesNotContain("b.txt", x.Out);
                Assert.Equal(0, x.Run("cond copy \"c1\\*.txt\" ifnotexist c2"));
                Assert.Equal("b", x.Read("c2/b.txt"));
                // After the copy every file in c1 has a counterpart, so nothing matches and the
                // exit code is 1.
                Assert.Equal(1, x.Run("cond list \"c1\\*.txt\" ifnotexist c2"));
                // With /S the file in c1\s goes too, as c2\s\d.txt exists.
                Assert.Equal(0, x.Run("cond del \"c1\\*.txt\" ifexist c2 /S"));
                Assert.False(File.Exists(x.P("c1/s/d.txt")));
                Assert.Equal(255, x.Run("cond del \"c1\\*.txt\" ifexist c2 /D"));
                Assert.Equal("Options /d and /b may only be used with \"list\".", x.Out.Trim());
            }
        }

        [Fact]
        public void NewestPrintsOrCopiesTheNewerFile()
        {
            using (var x = new Exe())
            {
                x.Write("n1.txt", "old");
                x.Write("n2.txt", "new");
                Age(x.P("n1.txt"), 0);
                Age(x.P("n2.txt"), 1);
                // n2.txt is one day newer, so its name is printed.
                Assert.Equal(0, x.Run("newest n1.txt n2.txt"));
                Assert.Equal("n2.txt", x.Out.Trim());
                // A third name receives a copy of the newer file with its write time.
                Assert.Equal(0, x.Run("newest n1.txt n2.txt t.txt"));
                Assert.Equal("new", x.Read("t.txt"));
                Assert.Equal(File.GetLastWriteTimeUtc(x.P("n2.txt")), File.GetLastWriteTimeUtc(x.P("t.txt")));
            }
        }

        [Fact]
        public void ErrexistTellsByExitCode()
        {
            using (var x = new Exe())
            {
                x.Write("new.txt", "n");
                x.Write("old.txt", "o");
                x.Write("empty.txt", "");
                x.Write("d1/x", "");
                Age(x.P("old.txt"), 0);
                // new.txt matches, so the exit code is 1. With no match, as for "zz*", it is 0.
                Assert.Equal(1, x.Run("errexist \"n*.txt\""));
                Assert.Equal(0, x.Run("errexist \"zz*\""));
                Assert.Equal(0, x.Run("errexist empty.txt /Z"));
                Assert.Equal(0, x.Run("errexist old.txt 1:0:0"));
                // d1 is a folder, and with /D it counts, giving exit code 1.
                Assert.Equal(1, x.Run("errexist d1 /D"));
                Assert.Equal(255, x.Run("errexist d1 /D /B"));
                Assert.Equal("Only one of the options /d and /b may be used.", x.Out.Trim());
            }
        }

        [Fact]
        public void SleepEndsWhenNoMatchingFileIsLeft()
        {
            using (var x = new Exe())
            {
                x.Write("busy.lck", "");
                Assert.Equal(0, x.Run("sleep 10 2 \"*.lck\""));
                Assert.Equal(1, x.Run("sleep 10 100 \"*.none\""));
                // Same as the first call with BUSY.LCK added, which turns the result to 1 while
                // busy.lck is still there and differs only in case.
                Assert.Equal(1, x.Run("sleep 10 2 \"*.lck\" BUSY.LCK"));
            }
        }

        [Fact]
        public void StopwatchKeepsItsTimeInAFile()
        {
            using (var x = new Exe())
            {
                Assert.Equal(0, x.Run("stopwatch start sw.txt"));
                Assert.Equal("stopwatch", x.Read("sw.txt"));
                Assert.Equal(0, x.Run("stopwatch time sw.txt 100"));
                Assert.StartsWith("Time = 00:00:", x.Out);
                // Stop removes the file, so a second stop finds it missing.
                Assert.Equal(1, x.Run("stopwatch stop sw.txt 0"));
                Assert.Contains("Stop", x.Out);
                Assert.False(File.Exists(x.P("sw.txt")));
                Assert.Equal(255, x.Run("stopwatch stop sw.txt"));
                Assert.Equal("Missing file \"sw.txt\".", x.Out.Trim());
            }
        }

        [Fact]
        public void BomReportsEachFilesMark()
        {
            using (var x = new Exe())
            {
                // EF BB BF is the UTF-8 byte order mark.
                File.WriteAllBytes(x.P("u8.txt"), new byte[] { 0xEF, 0xBB, 0xBF, (byte)'h' });
                x.Write("s/p.txt", "plain");
                Assert.Equal(0, x.Run("bom /S \"*\""));
                Assert.Contains("u8.txt\tUTF8", x.Out);
                Assert.Contains("s\\p.txt\tNone", x.Out);
                // /IUTF8 keeps only files with that mark.
                Assert.Equal(0, x.Run("bom /S /IUTF8 \"*\""));
                Assert.Equal("u8.txt", x.Out.Trim());
            }
        }

        [Fact]
        public void MakelistWritesTheVariableAndMakesThePath()
        {
            using (var x = new Exe())
            {
                foreach (var n in new[] { "util", "Main", "zeta", "Alpha", "b", "a", "skip" })
                    x.Write("src/" + n + ".c", "");
                // skip.c is left out. The rest are sorted without regard to case, given obj\ and
                // the .o extension, and the line ends with CRLF.
                Assert.Equal(0, x.Run("makelist OBJS obj \"src\\*.c\" o objs.mk skip.c"));
                Assert.Equal("OBJS = obj\\a.o obj\\Alpha.o obj\\b.o obj\\Main.o obj\\util.o obj\\zeta.o\r\n", x.Read("objs.mk"));
                Assert.True(Directory.Exists(x.P("obj")));
            }
        }

        [Fact]
        public void HmakeBuildsOneHeaderAndKeepsItWhenUnchanged()
        {
            using (var x = new Exe())
            {
                // Lines between "$hmake" and "$" are taken whatever the leading character, "#" or
                // ";".
                x.Write("src/h1.c", "/* x */\r\n# $hmake\r\n# int f(void);\r\n# $\r\n");
                x.Write("src/sub/h2.c", "; $hmake\r\n; int g(void);\r\n; $\r\n");
                Assert.Equal(0, x.Run("hmake out.h \"src\\*.c\" \"src\\sub\\*.c\""));
                string h = x.Read("out.h");
                // Patterns are read in order, so h1's text comes before h2's.
                Assert.True(h.IndexOf("int f(void);") < h.IndexOf("int g(void);"));
                // Back-dated so a rewrite would show. Identical content leaves the file and its
                // time alone.
                File.SetLastWriteTimeUtc(x.P("out.h"), new DateTime(2020, 1, 1));
                Assert.Equal(0, x.Run("hmake out.h \"src\\*.c\" \"src\\sub\\*.c\""));
                Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(x.P("out.h")));
            }
        }

        [Fact]
        public void QsortSortsLinesInPlace()
        {
            using (var x = new Exe())
            {
                x.Write("q.txt", "b\r\na\r\nC\r\n");
                x.Write("s/r.txt", "2\r\n1\r\n");
                Assert.Equal(0, x.Run("qsort /S \"*.txt\""));
                // The default order is by code: 'C' (0x43) sorts before 'a' (0x61). /L below
                // ignores case.
                Assert.Equal("C\r\na\r\nb\r\n", x.Read("q.txt"));
                Assert.Equal("1\r\n2\r\n", x.Read("s/r.txt"));
                Assert.Equal(0, x.Run("qsort /L q.txt"));
                Assert.Equal("a\r\nb\r\nC\r\n", x.Read("q.txt"));
            }
        }

        [Fact]
        public void SearchCountsAndReplaces()
        {
            using (var x = new Exe())
            {
                x.Write("se/a.txt", "hello world\r\nbye\r\n");
                x.Write("se/s/b.txt", "world peace\r\n");
                // "world" is found once in each of the two files.
                Assert.Equal(2, x.Run("search \"se\\*.txt\" world /S"));
                Assert.Equal(2, x.Run("search \"se\\*.txt\" world earth /S /X"));
                Assert.Equal("earth peace\r\n", x.Read("se/s/b.txt"));
                // #20 and #2D stand for a space and '-', so " earth" becomes "-mars". Only a.txt
                // matches.
                Assert.Equal(1, x.Run("search \"se\\*.txt\" #20earth #2Dmars /S /X"));
                Assert.Equal("hello-mars\r\nbye\r\n", x.Read("se/a.txt"));
            }
        }

        [Fact]
        public void FrmBuildsListsAndExtractsAContainer()
        {
            using (var x = new Exe())
            {
                x.Write("f1.bin", "abcabcabcabc");
                x.Write("f2.bin", "0123456789");
                // The last number after each file name becomes its FileId and later the extracted
                // name: 0x10 gives 00000010.FIL.
                Assert.Equal(0, x.Run("frm C fw.frm,1,2,3 f1.bin,1,0x10 f2.bin,3,0x20"));
                Assert.Equal(0, x.Run("frm V fw.frm"));
                Assert.Contains("Count: 2", x.Out);
                Assert.Contains("FileId: 0x00000020", x.Out);
                Directory.CreateDirectory(x.P("ex"));
                Assert.Equal(0, x.Run("frm E fw.frm ex"));
                Assert.Equal("abcabcabcabc", x.Read("ex/00000010.FIL"));
                Assert.Equal("0123456789", x.Read("ex/00000020.FIL"));
                // Only the known command letters are accepted.
                Assert.Equal(255, x.Run("frm X fw.frm"));
                Assert.Equal("Error in argument #1 \"X\".", x.Out.Trim());
            }
        }

        [Fact]
        public void DelexcessKeepsTheNewestFiles()
        {
            using (var x = new Exe())
            {
                for (int i = 1; i <= 4; i++)
                {
                    x.Write("d" + i + ".log", "");
                    File.SetLastWriteTimeUtc(x.P("d" + i + ".log"), new DateTime(2020, 1, i));
                }
                // Keeps the two newest and lists the rest, newest first: d2 then d1.
                Assert.Equal(0, x.Run("delexcess \"d*.log\" 2"));
                // Carriage returns are dropped so the check works for either line ending.
                Assert.Equal("d2.log\nd1.log", x.Out.Trim().Replace("\r", ""));
                Assert.True(File.Exists(x.P("d1.log")));
                Assert.Equal(0, x.Run("delexcess \"d*.log\" 2 /X"));
                Assert.False(File.Exists(x.P("d1.log")) || File.Exists(x.P("d2.log")));
                Assert.True(File.Exists(x.P("d3.log")) && File.Exists(x.P("d4.log")));
            }
        }

        [Fact]
        public void FileopenWantsAnExistingFile()
        {
            using (var x = new Exe())
            {
                Assert.Equal(255, x.Run("fileopen none.txt"));
                Assert.Equal("Missing file \"none.txt\".", x.Out.Trim());
            }
        }

        [Fact]
        public void InfoShowsWhatTheFileSystemHolds()
        {
            using (var x = new Exe())
            {
                x.Write("doc.txt", "four");
                File.SetLastWriteTimeUtc(x.P("doc.txt"), new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
                Assert.Equal(0, x.Run("info doc.txt"));
                // The full name is printed as the path was built here, with '/'.
                Assert.Contains("Full name:   " + x.P("doc.txt"), x.Out);
                Assert.Contains("Size:        4 (4 bytes)", x.Out);
                Assert.Contains("Last write:  2020-01-02 03:04:05.0000000 UTC", x.Out);
                Assert.Equal(255, x.Run("info nope"));
                Assert.Equal("Missing file \"nope\".", x.Out.Trim());
            }
        }
    }
}
