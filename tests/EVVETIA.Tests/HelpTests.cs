/*
 * Checks the help text in three forms: the general list printed with no arguments, the usage of a
 * single command, and the full manual on the console or in a UTF-8 file. The Commands array is the
 * expected set of names that both the list and the manual must contain.
 */
using System.IO;
using System.Text;
using Xunit;

namespace EVVETIA.Tests
{
    public class HelpTests
    {
        /// <summary>
        /// Each name must appear at the start of a help line after two spaces, and in the manual
        /// after the program name.
        /// </summary>
        static readonly string[] Commands = {
            "asmdata", "bom", "bytepatch", "chartab", "cmake", "cmdqueue", "cmdverify", "compare", "compdir", "cond",
            "crc", "culture", "datetime", "daynumber", "delall", "delexcess", "dosftime", "dr", "errexist", "fileopen",
            "files", "filetest", "frm", "ftpsend", "get", "hex", "hexview", "hmake", "imgconv", "info", "log",
            "makelist", "mirror", "msgbeep", "newest", "numberlist", "ping", "poiconv", "pwdgen", "qsort", "rencase",
            "search", "sleep", "sound", "stopwatch", "terminal", "test", "textmake", "textproc", "touch", "trim",
            "txtcode", "udpping", "validarg" };

        [Fact]
        public void GeneralHelpListsEveryCommand()
        {
            using (var x = new Exe())
            {
                Assert.Equal(255, x.Run(""));
                Assert.Contains("EVVETIA - Sample Author Command Line Utilities v", x.Out);
                Assert.Contains("Copyright", x.Out);
                foreach (var c in Commands)
                    Assert.Matches("(?m)^  " + c + " ", x.Out);
                Assert.Contains("EVVETIA /m", x.Out);
            }
        }

        [Fact]
        public void ACommandAlonePrintsItsOwnText()
        {
            using (var x = new Exe())
            {
                Assert.Equal(255, x.Run("crc"));
                Assert.Equal("EVVETIA crc <file>", x.Out.Trim().Split('\r')[0]);
                // Alone, debug is treated as an unknown command.
                Assert.Equal(255, x.Run("debug"));
                Assert.Equal("Unknown command: debug", x.Out.Trim());
            }
        }

        [Fact]
        public void ManualGoesToTheConsoleOrToAFile()
        {
            using (var x = new Exe())
            {
                Assert.Equal(255, x.Run("/h"));
                string manual = x.Out;
                foreach (var c in Commands)
                    Assert.Contains("EVVETIA " + c + " ", manual);
                Assert.EndsWith("=====\r\n", manual);
                // /m writes the manual to EVVETIA.Manual.txt with a UTF-8 byte order mark and
                // exits 0, whereas /h prints it and exits 255. In the file, entries are separated
                // by a dashed line and a blank line.
                Assert.Equal(0, x.Run("/m"));
                byte[] file = File.ReadAllBytes(x.P("EVVETIA.Manual.txt"));
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, new[] { file[0], file[1], file[2] });
                string text = Encoding.UTF8.GetString(file, 3, file.Length - 3);
                Assert.Contains("EVVETIA asmdata <MPASM>", text);
                Assert.Contains("-----\r\n\r\nEVVETIA bom ", text);
            }
        }
    }
}
