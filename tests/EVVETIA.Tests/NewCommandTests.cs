using System;
using System.IO;
using System.Text;
using Xunit;

namespace EVVETIA.Tests
{
    public class NewCommandTests
    {
        [Fact]
        public void HexConvertsBinaryToHexAndBack()
        {
            using (var x = new Exe())
            {
                var data = new byte[300];
                new Random(5).NextBytes(data);
                File.WriteAllBytes(x.P("r.bin"), data);
                Assert.Equal(0, x.Run("hex r.bin r.hex /A0x1FFF0"));
                string hex = x.Read("r.hex");
                Assert.StartsWith(":020000040001F9\r\n:10FFF000", hex);
                Assert.Contains(":020000040002F8\r\n:40000000", hex);
                Assert.EndsWith(":00000001FF\r\n", hex);
                Assert.Equal(0, x.Run("hex r.hex back.bin"));
                Assert.Equal(data, File.ReadAllBytes(x.P("back.bin")));
                Assert.Equal(255, x.Run("hex a.bin"));
                Assert.Equal("Missing arguments.", x.Out.Trim());
            }
        }

        [Fact]
        public void HexFillsTheGapsOfAHandMadeFile()
        {
            using (var x = new Exe())
            {
                x.Write("h.hex", ":0400100001020304E2\r\n:02001800AABB81\r\n:00000001FF\r\n");
                Assert.Equal(0, x.Run("hex h.hex hf.bin"));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0xBB }, File.ReadAllBytes(x.P("hf.bin")));
                Assert.Equal(0, x.Run("hex h.hex h0.bin /R0"));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0, 0xAA, 0xBB }, File.ReadAllBytes(x.P("h0.bin")));
                Assert.Equal(0, x.Run("hex h0.bin h8.hex /A0x10 /T8 /R0"));
                Assert.Equal(":0A0010000102030400000000AABB77\r\n:00000001FF\r\n", x.Read("h8.hex"));
            }
        }

        [Fact]
        public void ImgconvConvertsBmpToPng()
        {
            using (var x = new Exe())
            {
                using (var bmp = new System.Drawing.Bitmap(3, 2))
                    bmp.Save(x.P("i.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                Assert.Equal(0, x.Run("imgconv i.bmp i.png"));
                using (var png = System.Drawing.Image.FromFile(x.P("i.png")))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, png.RawFormat);
                    Assert.Equal(new System.Drawing.Size(3, 2), png.Size);
                }
                x.Write("notes.txt", "no image");
                Assert.Equal(255, x.Run("imgconv notes.txt x.png"));
                Assert.Equal("Unknown image format.", x.Out.Trim());
                Assert.False(File.Exists(x.P("x.png")));
                Assert.Equal(255, x.Run("imgconv i.bmp i.xyz"));
                Assert.Equal("Unknown or not supported output file extension of \"i.xyz\".", x.Out.Trim());
            }
        }

        [Fact]
        public void LogAppendsStampedLinesAndCutsABigFile()
        {
            using (var x = new Exe())
            {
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
                Assert.Equal(255, x.Run("log big.log x /S0"));
                Assert.Equal("Error in argument #3 \"/S0\".", x.Out.Trim());
            }
        }

        [Fact]
        public void DatetimePrintsAFixedFormat()
        {
            using (var x = new Exe())
            {
                Assert.Equal(0, x.Run("datetime \"yyyy'-'MM\" /Z0"));
                Assert.Equal(DateTime.UtcNow.ToString("yyyy-MM"), x.Out.Trim());
                Assert.Equal(0, x.Run("datetime L0 /Z0"));
                Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d$", x.Out.Trim());
                Assert.Equal(255, x.Run("datetime L0 /Z99"));
                Assert.Equal("Error in argument #2 \"/Z99\".", x.Out.Trim());
                Assert.Equal(255, x.Run("datetime %"));
                Assert.Equal("Input string was not in a correct format.", x.Out.Trim());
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
                Assert.Equal(0, x.Run("delexcess \"d*.log\" 2"));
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
                Assert.Contains("Full name:   " + x.P("doc.txt"), x.Out);
                Assert.Contains("Size:        4 (4 bytes)", x.Out);
                Assert.Contains("Last write:  2020-01-02 03:04:05.0000000 UTC", x.Out);
                Assert.Equal(255, x.Run("info nope"));
                Assert.Equal("Missing file \"nope\".", x.Out.Trim());
            }
        }

        [Fact]
        public void DebugShowsTheStackTrace()
        {
            using (var x = new Exe())
            {
                Assert.Equal(255, x.Run("debug info nope"));
                Assert.StartsWith("Teltavan.UserException: Missing file \"nope\".", x.Out);
                Assert.Contains("at EVVETIA.info.CmdExe", x.Out);
                Assert.Equal(0, x.Run("debug test 0"));
            }
        }
    }
}
