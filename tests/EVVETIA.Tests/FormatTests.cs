/*
 * Runs EVVETIA commands on files made in a scratch folder and checks their output, exit codes and
 * written bytes. It covers Intel HEX viewing and conversion, point conversion from KML to OV2,
 * image conversion and the Cfg field writer and reader. Each test owns one Exe in a using block,
 * writes its inputs, runs command lines and reads the results back, so tests share no state. The
 * asserts expect exit code 0 on success and 255 on a reported user error.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Teltavan.File;
using Teltavan.Structs;
using Xunit;

namespace EVVETIA.Tests
{
    public class FormatTests
    {
        [Fact]
        public void HexviewListsRecordsAndSummary()
        {
            using (var x = new Exe())
            {
                // The first record is an extended segment address of 0x1000, so the data record at
                // offset 0x0010 lands at 0x1000 × 16 + 0x0010 = 0x00010010. That is the reported
                // low address, and with four bytes the high address is 0x00010013.
                x.Write("h.hex", ":020000021000EC\r\n:0400100001020304E2\r\n:00000001FF\r\n");
                Assert.Equal(0, x.Run("hexview h.hex"));
                Assert.Contains("Extended segment address 0x1000", x.Out);
                Assert.Contains("00010010: 01 02 03 04", x.Out);
                Assert.Contains("Format = HEX16", x.Out);
                Assert.Contains("Bytes Read = 0x00000004", x.Out);
                Assert.Contains("Low Address = 0x00010010", x.Out);
                Assert.Contains("High Address = 0x00010013", x.Out);
                x.Write("bad.hex", ":0400100001020304E2\r\n:0400100001020304E3\r\n:00000001FF\r\n");
                Assert.Equal(255, x.Run("hexview bad.hex"));
                Assert.EndsWith("Error in file \"bad.hex\" on line 2:\nWrong checksum.", x.Out.Trim().Replace("\r", ""));
                // A file that holds only a data record, without the closing type 01 record, is
                // also rejected.
                x.Write("end.hex", ":0400100001020304E2\r\n");
                Assert.Equal(255, x.Run("hexview end.hex"));
                Assert.Contains("Missing the end of file record.", x.Out);
            }
        }

        [Fact]
        public void PoiconvWritesOv2FromKmlAndReadsItBack()
        {
            using (var x = new Exe())
            {
                // KML coordinates are longitude, latitude and an optional altitude; Beta gives
                // only two values, so altitude may be left out.
                x.Write("p.kml", "<?xml version=\"1.0\"?><kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document>" +
                    "<Placemark><name>Alpha</name><Point><coordinates>13.4,52.5,0</coordinates></Point></Placemark>" +
                    "<Placemark><name>Beta</name><Point><coordinates>-0.12,51.5</coordinates></Point></Placemark>" +
                    "<Placemark><name>Gamma</name><Point><coordinates>2.35,48.85</coordinates></Point></Placemark>" +
                    "</Document></kml>");
                Assert.Equal(0, x.Run("poiconv p.kml p.ov2"));
                // The listing prints latitude before longitude with five decimals, so Beta's
                // -0.12,51.5 appears as +51.50000 -000.12000.
                Assert.Contains("+51.50000 -000.12000 Beta", x.Out);
                byte[] ov2 = File.ReadAllBytes(x.P("p.ov2"));
                // The size 77 is a 21-byte type 1 record whose length field holds the whole file
                // size. To it are added one type 2 record per point, each 13 bytes plus the name
                // and its null: Alpha 19, Beta 18 and Gamma 19.
                Assert.Equal(77, ov2.Length);
                Assert.Equal(0x01, ov2[0]);
                Assert.Equal(77, BitConverter.ToInt32(ov2, 1));
                Assert.Equal(0x02, ov2[21]);
                Assert.Equal(19, BitConverter.ToInt32(ov2, 22));
                // Coordinates are stored as integers of degrees times 100000, longitude first, so
                // 13.4 becomes 1340000 and 52.5 becomes 5250000.
                Assert.Equal(1340000, BitConverter.ToInt32(ov2, 26));
                Assert.Equal(5250000, BitConverter.ToInt32(ov2, 30));
                Assert.Equal("Alpha\0", Encoding.ASCII.GetString(ov2, 34, 6));
                // Reading the OV2 back and writing it again must give the same bytes.
                Assert.Equal(0, x.Run("poiconv /Q p.ov2 q.ov2"));
                Assert.Equal(ov2, File.ReadAllBytes(x.P("q.ov2")));
                // The input is refused by its extension alone; p.txt was never created.
                Assert.Equal(255, x.Run("poiconv p.txt q.ov2"));
                Assert.Equal("Unknown or not supported input file extension of \"p.txt\".", x.Out.Trim());
            }
        }

        public enum Color3 { Red, Green, Blue }
        [Flags] public enum Bits : ushort { A = 1, B = 2, C = 0x100 }
        [Serializable] public struct Inner { public int Depth; public string Label; }

        /// <summary>
        /// Holds one field of each kind the Cfg round trip must handle: every integer width signed
        /// and unsigned, char, both floating types, string and StringBuilder. It also has a plain
        /// enum, a flags enum, the two form-state types, a nested serializable struct, an array and
        /// a list.
        /// </summary>
        [Serializable]
        public class Settings
        {
            public bool Flag;
            public byte Small;
            public sbyte Signed;
            public short Short;
            public ushort UShort;
            public int Number;
            public uint Unsigned;
            public long Long;
            public ulong ULong;
            public char Letter;
            public double Ratio;
            public float Single;
            public string Text;
            public StringBuilder Builder = new StringBuilder();
            public Color3 Color;
            public Bits Mask;
            public FormStateFix Window;
            public FormStateSize Frame;
            public Inner Nested;
            public int[] Table = new int[3];
            public List<string> Names = new List<string>();
        }

        [Fact]
        public void CfgWritesAndReadsEveryKindOfField()
        {
            using (var x = new Exe())
            {
                // The values sit where a text format can lose data: ULong above long.MaxValue, a
                // non-ASCII char, 0.1 with no exact binary form, and a string with quotes, a caret
                // and a tab. Mask is A|C = 0x101, which sets bits in both bytes of the ushort, and
                // one list item contains a comma.
                var a = new Settings {
                    Flag = true, Small = 0xAB, Signed = -5, Short = -300, UShort = 0xBEEF, Number = -123456,
                    Unsigned = 0xDEADBEEF, Long = -9876543210, ULong = 0xFEDCBA9876543210, Letter = '\u00e9',
                    Ratio = 0.1, Single = 2.5f, Text = "say \"hi\"^\tthere", Color = Color3.Blue, Mask = Bits.A | Bits.C,
                    Window = new FormStateFix { Maximized = true, Location = new Point(10, -20) },
                    Frame = new FormStateSize { Maximized = false, Rectangle = new Rectangle(1, 2, 300, 400) },
                    Nested = new Inner { Depth = 7, Label = "deep" },
                    Table = new[] { 1, -2, 3 }, Names = new List<string> { "one", "two, three" } };
                a.Builder.Append("built");
                string path = x.P("s.cfg");
                // The file is read into a fresh Settings that holds only defaults, so each equal
                // pair below proves the value came from the file.
                new Cfg(a, null).Write(path, null);

                var b = new Settings();
                new Cfg(b, null).Read(path);
                Assert.Equal(a.Flag, b.Flag);
                Assert.Equal(a.Small, b.Small);
                Assert.Equal(a.Signed, b.Signed);
                Assert.Equal(a.Short, b.Short);
                Assert.Equal(a.UShort, b.UShort);
                Assert.Equal(a.Number, b.Number);
                Assert.Equal(a.Unsigned, b.Unsigned);
                Assert.Equal(a.Long, b.Long);
                Assert.Equal(a.ULong, b.ULong);
                Assert.Equal(a.Letter, b.Letter);
                Assert.Equal(a.Ratio, b.Ratio);
                Assert.Equal(a.Single, b.Single);
                Assert.Equal(a.Text, b.Text);
                Assert.Equal("built", b.Builder.ToString());
                Assert.Equal(a.Color, b.Color);
                Assert.Equal(a.Mask, b.Mask);
                Assert.Equal(a.Window, b.Window);
                Assert.Equal(a.Frame, b.Frame);
                Assert.Equal(a.Nested.Depth, b.Nested.Depth);
                Assert.Equal(a.Nested.Label, b.Nested.Label);
                Assert.Equal(a.Table, b.Table);
                Assert.Equal(a.Names, b.Names);

                // The file is overwritten with one key whose text doesn't parse for the field's
                // type, first an int and then an enum member name. Each read must throw a
                // UserException that names that key.
                File.WriteAllText(path, "Number = abc\r\n");
                var e = Assert.Throws<Teltavan.UserException>(() => new Cfg(new Settings(), null).Read(path));
                Assert.Equal("Illegal value of key \"Number\".", e.Message);
                File.WriteAllText(path, "Color = Purple\r\n");
                e = Assert.Throws<Teltavan.UserException>(() => new Cfg(new Settings(), null).Read(path));
                Assert.Equal("Illegal value of key \"Color\".", e.Message);
            }
        }

        [Fact]
        public void HexConvertsBinaryToHexAndBack()
        {
            using (var x = new Exe())
            {
                // A fixed seed makes the 300 bytes the same on every run.
                var data = new byte[300];
                new Random(5).NextBytes(data);
                File.WriteAllBytes(x.P("r.bin"), data);
                // The asserts show records placed from 0x1FFF0: an extended linear address record
                // of 0x0001 comes first, and only 16 bytes (0x10) fit before 0x20000. There a
                // second address record of 0x0002 starts, and the next data record carries 0x40 =
                // 64 bytes from offset 0.
                Assert.Equal(0, x.Run("hex r.bin r.hex /A0x1FFF0"));
                string hex = x.Read("r.hex");
                Assert.StartsWith(":020000040001F9\r\n:10FFF000", hex);
                Assert.Contains(":020000040002F8\r\n:40000000", hex);
                Assert.EndsWith(":00000001FF\r\n", hex);
                // Converting back must restore exactly the 300 bytes, with no leading gap, even
                // though the data starts at 0x1FFF0.
                Assert.Equal(0, x.Run("hex r.hex back.bin"));
                Assert.Equal(data, File.ReadAllBytes(x.P("back.bin")));
                // With only one file name the command is refused.
                Assert.Equal(255, x.Run("hex a.bin"));
                Assert.Equal("Missing arguments.", x.Out.Trim());
            }
        }

        [Fact]
        public void HexFillsTheGapsOfAHandMadeFile()
        {
            using (var x = new Exe())
            {
                // The records cover 0x10–0x13 and 0x18–0x19, leaving a four-byte gap at 0x14–0x17.
                // The binary begins at the low address 0x10, and the gap holds 0xFF by default or
                // zeros with /R0.
                x.Write("h.hex", ":0400100001020304E2\r\n:02001800AABB81\r\n:00000001FF\r\n");
                Assert.Equal(0, x.Run("hex h.hex hf.bin"));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0xBB }, File.ReadAllBytes(x.P("hf.bin")));
                Assert.Equal(0, x.Run("hex h.hex h0.bin /R0"));
                Assert.Equal(new byte[] { 1, 2, 3, 4, 0, 0, 0, 0, 0xAA, 0xBB }, File.ReadAllBytes(x.P("h0.bin")));
                // Going back from the 10-byte binary with these options gives one data record of
                // 0x0A bytes at 0x0010, followed by the end record.
                Assert.Equal(0, x.Run("hex h0.bin h8.hex /A0x10 /T8 /R0"));
                Assert.Equal(":0A0010000102030400000000AABB77\r\n:00000001FF\r\n", x.Read("h8.hex"));
            }
        }

        [Fact]
        public void ImgconvConvertsBmpToPng()
        {
            using (var x = new Exe())
            {
                // A 3×2 bitmap is enough to check that the format changes while the size is kept.
                using (var bmp = new System.Drawing.Bitmap(3, 2))
                    bmp.Save(x.P("i.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
                Assert.Equal(0, x.Run("imgconv i.bmp i.png"));
                using (var png = System.Drawing.Image.FromFile(x.P("i.png")))
                {
                    Assert.Equal(System.Drawing.Imaging.ImageFormat.Png, png.RawFormat);
                    Assert.Equal(new System.Drawing.Size(3, 2), png.Size);
                }
                // Text content is refused as an image, and no output file is left behind.
                x.Write("notes.txt", "no image");
                Assert.Equal(255, x.Run("imgconv notes.txt x.png"));
                Assert.Equal("Unknown image format.", x.Out.Trim());
                Assert.False(File.Exists(x.P("x.png")));
                Assert.Equal(255, x.Run("imgconv i.bmp i.xyz"));
                Assert.Equal("Unknown or not supported output file extension of \"i.xyz\".", x.Out.Trim());
            }
        }
    }
}
