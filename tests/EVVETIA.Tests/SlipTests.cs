using System.IO;
using Xunit;

namespace EVVETIA.Tests
{
    public class SlipTests
    {
        [Fact]
        public void AsmdataCountsAnExpressionAsTheBytesOfItsType()
        {
            using (var x = new Exe())
            {
                x.Write("t.asm", ";DATA MYTAB DB 1,2,0x41,\"Hi\\n\"\r\n;DATA DW 0x1234, LOW(x)\r\n");
                Assert.Equal(0, x.Run("asmdata MPASM ;DATA BASE out.inc t.asm"));
                Assert.Contains("MYTAB_SIZE EQU H'000A'", x.Read("out.inc"));
                Assert.Contains("((LOW(x))>>H'00')&H'FF',((LOW(x))>>H'08')&H'FF'", x.Read("out.inc"));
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
                Assert.Equal(0, x.Run("culture \"*\""));
                Assert.Matches("(?m)^de-DE\t", x.Out);
                Assert.DoesNotMatch("(?m)^de\t", x.Out);
                Assert.Equal(0, x.Run("culture /N \"*\""));
                Assert.Matches("(?m)^de\t", x.Out);
                Assert.DoesNotMatch("(?m)^de-DE\t", x.Out);
            }
        }

        [Fact]
        public void DaynumberStopsAtTheLastDayItCanConvert()
        {
            using (var x = new Exe())
            {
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
        public void SoundFindsTheDefaultValueOfAnEvent()
        {
            using (var x = new Exe())
            {
                x.Env["HOME"] = x.Dir;
                string wav = Wav.Make(x.P("ding.wav"));
                x.Write(".mono/registry/CurrentUser/appevents/schemes/apps/.default/systemasterisk/.current/values.xml",
                    "<values>\n<value name=\"\"\ntype=\"string\">" + wav + "</value>\n</values>\n");
                Assert.Equal(0, x.Run("sound \"*\""));
                Assert.Contains("=\"" + wav + "\"", x.Out);
                Assert.Equal(0, x.Run("sound \"*SystemAsterisk\""));
                Assert.True(File.Exists(x.P("evvetia-sound.raw")));
            }
        }
    }
}
