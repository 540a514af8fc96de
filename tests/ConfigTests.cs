using System.IO;
using Xunit;
using ZenmeVan;

namespace ObmeVio.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void DefaultConfigIsWrittenAndReadBackWithItsTypes()
        {
            TestPortal.UseTempConfig();
            Global.CONFIG["Entry"]["LastServer"] = "자동";
            Global.SaveConfig();
            // Clearing the in-memory config before ReadConfig means every value asserted below has
            // to come back from the INI file.
            Global.CONFIG.Clear();

            Global.ReadConfig();

            Assert.Equal("PPTP", Global.CONFIG["Option"]["VPN"].ToString());
            Assert.False(Global.CONFIG["Option"]["IsMulti"].ToBool(true));
            Assert.Equal(1, Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt());
            Assert.Equal("자동", Global.CONFIG["Entry"]["LastServer"].ToString());
            Assert.False(Global.CONFIG["Option"]["CustomDNS"].ToBool(false));
            // A missing section and key read as an empty string rather than throwing.
            Assert.Equal("", Global.CONFIG["NoSection"]["NoKey"].ToString());
            File.Delete(Global.INIFILE);
        }
    }
}
