/*
 * Smoke tests of the command dispatch: an unknown name, a checksum, a folder listing, and the
 * debug prefix that shows exception details.
 */
using Xunit;

namespace EVVETIA.Tests
{
    public class StartTests
    {
        [Fact]
        public void UnknownCommandIsAnError()
        {
            using (var x = new Exe())
            {
                Assert.Equal(255, x.Run("nosuch x"));
                Assert.Equal("Unknown command: nosuch", x.Out.Trim());
            }
        }

        [Fact]
        public void CrcPrintsTheSums()
        {
            using (var x = new Exe())
            {
                x.Write("check.txt", "123456789");
                Assert.Equal(0, x.Run("crc check.txt"));
                // 123456789 is the standard check input of CRC-32, and its result is 0xCBF43926.
                Assert.Contains("CRC-32 = 0xCBF43926", x.Out);
            }
        }

        [Fact]
        public void DrListsAFolder()
        {
            using (var x = new Exe())
            {
                x.Write("Sub/a.txt", "a");
                x.Write("b.txt", "b");
                Assert.Equal(0, x.Run("dr \"*\""));
                Assert.Contains("Sub\\", x.Out);
                Assert.Contains("b.txt", x.Out);
                // The lowercase pattern still finds the folder Sub, and the listing keeps the case
                // as typed.
                Assert.Equal(0, x.Run("dr \"sub\\*\""));
                Assert.Contains("sub\\a.txt", x.Out);
            }
        }

        [Fact]
        public void DebugShowsTheStackTrace()
        {
            using (var x = new Exe())
            {
                // debug before a command prints the exception type, message and stack trace
                // instead of the message alone.
                Assert.Equal(255, x.Run("debug info nope"));
                Assert.StartsWith("Teltavan.UserException: Missing file \"nope\".", x.Out);
                Assert.Contains("at EVVETIA.info.CmdExe", x.Out);
                Assert.Equal(0, x.Run("debug test 0"));
            }
        }
    }
}
