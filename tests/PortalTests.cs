using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZenmeVan;
using ZenmeVan.ViewModel;

namespace ObmeVio.Tests
{
    public class PortalTests
    {
        [Fact]
        public async Task WrongPasswordIsRefusedAndTheRightOneListsTheProducts()
        {
            // Reading Portal starts the local portal, once per run, before any call is made.
            Assert.NotNull(TestPortal.Portal);
            TestPortal.UseTempConfig();
            MainViewModel main = Global.mainViewModel;
            main.UserId = "tester";
            main.Password = "wrong";
            await main.Login();
            Assert.False(main.IsLoggedIn);
            Assert.NotEmpty(main.LoginMessage);
            Assert.Empty(main.Products);

            main = await TestPortal.LoggedIn();

            Assert.Equal("tester", main.userInfo["userid"].ToString());
            Assert.NotEmpty(Global.CONFIG["Entry"]["AccessToken"].ToString());
            // Rereading the INI shows that the refresh token was saved to the file, not only set
            // in memory.
            Global.ReadConfig();
            Assert.NotEmpty(Global.CONFIG["Entry"]["RefreshToken"].ToString());
            Assert.Equal("_p", Global.PRODUCT_INFO["PREMIUM"]["suffix"].ToString());
            Assert.Equal(4, main.Products.Count);
            ProductItem premium = main.Products.Single(p => p.ProductType == "premium");
            Assert.Equal(new[] { "자동", "127.0.0.1" }, premium.PremiumServerList);
            Assert.Equal("자동", premium.StaticServerList[0]);
            Assert.Equal("198.51.100.8", premium.Ip);
            Assert.Equal("D1", premium.ProxyDynamicProduct.Single().Key);
        }

        [Fact]
        public async Task AvailableChkAnswersWhatTheConnectButtonsBranchOn()
        {
            await TestPortal.LoggedIn();

            var ok = await Global.restApi.AvailableChk("tester", "static", "", false);
            Assert.Equal("OK", ok["result"].ToString());
            Assert.Equal("127.0.0.1", ok["goodserver"].ToString());
            var expired = await Global.restApi.AvailableChk("tester", "dynamic", "", false);
            Assert.Equal("NO_IP", expired["result"].ToString());
            Assert.EndsWith("pay_gate.php", expired["pay_url"].ToString());
            // The portal answers FAIL when no product matches both type and key, and NO_IP only
            // for a product outside its dates.
            Assert.Equal("FAIL", (await Global.restApi.AvailableChk("tester", "dynamic_premium", "", false))["result"].ToString());
            Assert.Equal("OK", (await Global.restApi.AvailableChk("tester", "proxy", "", false))["result"].ToString());
            Assert.Equal("NO_PROXY_IP", (await Global.restApi.AvailableChk("vpnonly", "proxy", "", false))["result"].ToString());
            Assert.NotEmpty(await Global.restApi.getPassword());
            Assert.Equal("1767225600", (await Global.restApi.ProxyDynamicUpdateChk("tester"))["update"].ToString());
        }

        [Fact]
        public async Task CallsFailToNullWithoutAValidTokenOrServer()
        {
            await TestPortal.LoggedIn();
            // The portal never issued this token, so it answers 401. Each call then falls back to
            // null, "" or false.
            Global.CONFIG["Entry"]["AccessToken"] = "expired";
            Assert.Null(await Global.restApi.AvailableChk("tester", "static", "", false));
            Assert.Equal("", (await Global.restApi.getPassword()));
            Assert.False(await Global.restApi.KillLoggedin("1", "", "", ""));

            // The version action needs no token, so only an unreachable server makes it fail.
            // Nothing listens on port 1.
            Global.CONFIG["Option"]["ApiUrl"] = "http://127.0.0.1:1";
            Assert.Null(await Global.restApi.getLastVersion());
        }

        [Fact]
        public async Task LastVersionIsTheServersVersionAndDownloadUrl()
        {
            await TestPortal.LoggedIn();
            var version = await Global.restApi.getLastVersion();
            Assert.Equal("1.0.0", version["version"].ToString());
            Assert.StartsWith("http://127.0.0.1/", version["download_url"].ToString());
        }
    }
}
