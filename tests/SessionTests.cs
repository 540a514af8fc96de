extern alias portal;

using DotRas;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZenmeVan;
using ZenmeVan.ViewModel;
using ZenmeVan.VPNTool;

namespace ObmeVio.Tests
{
    public class SessionTests
    {
        [Fact]
        public async Task RasVpnConnectsRedialsADroppedTunnelAndDisconnects()
        {
            MainViewModel main = await TestPortal.LoggedIn();
            var vpn = new RasVpn();
            Global.vpn = vpn;
            vpn.init("PPTP", "OBMEVIO@tester", await Global.restApi.getPassword(), "127.0.0.1", "고정 IP", "static", "", 0, "2099-12-31");
            vpn.Conn();

            await TestPortal.WaitFor(() => main.IsVPNConnected);
            Assert.False(vpn.IsVPNProcessing);
            Assert.Equal("127.0.0.1", vpn.TunnelIP);
            JObject session = await Global.restApi.AvailableChk("tester", "static", "", false);
            // The tunnel's control login is recorded as a vpn session, so the portal reports it
            // with the dialled username.
            Assert.Equal("ALEADY_LOGGED_IN", session["result"].ToString());
            Assert.Equal("OBMEVIO@tester", session["username"].ToString());
            // The test waits until the use time and upload counter have both moved, which shows
            // the stats are polled while connected.
            await TestPortal.WaitFor(() => vpn.VPNUseTime != "00:00:00" && vpn.VPNUploadTraffic != Global.HumanReadableTraffic(0));

            // LoggedIn replaces Global.mainViewModel, so the tester's model is put back two lines
            // below.
            await TestPortal.LoggedIn("neighbor", "neighbor1234");
            // Another user's live session already holds this product IP, so the portal refuses it.
            Assert.Equal("ALEADY_USE_IP", (await Global.restApi.AvailableChk("neighbor", "static", "", false))["result"].ToString());
            Global.mainViewModel = main;
            // The session id is null once the session is gone, and the pattern below then fails
            // instead of throwing.
            string SessionId() => Global.restApi.AvailableChk("tester", "static", "", false).Result["radacctid"]?.ToString();

            // The drop is seen by the disconnect checker, which dials again: a new Svpn session.
            RasConnection.GetActiveConnections().Single().HangUp();
            // A new radacctid shows a fresh control login, not the old session surviving.
            await TestPortal.WaitFor(() => SessionId() is string id && id != session["radacctid"].ToString());
            Assert.True(vpn.GetVpnStatus());

            // Two calls while the first hangs up make one dial; each dial logs its start.
            string redialled = SessionId();
            int dials = 0;
            // Each dial-start message is counted as it is filtered out of the log. The && keeps
            // other messages from being counted.
            Global.log = new LoggerConfiguration().Filter.ByExcluding(e => e.MessageTemplate.Text == "VPN을 연결중입니다." && Interlocked.Increment(ref dials) > 0).CreateLogger();
            vpn.ReConn();
            vpn.ReConn();
            await TestPortal.WaitFor(() => SessionId() is string id && id != redialled);
            Assert.Equal(1, dials);

            // A redial whose entry cannot be made (no device for the method) leaves the checker
            // free to dial again.
            Thread before = RasVpn.conn_thread;
            vpn.Method = "SSTP";
            vpn.ReConn();
            // Join lets the failing SSTP attempt finish before the method goes back to PPTP for
            // the next dial.
            await TestPortal.WaitFor(() => RasVpn.conn_thread != before);
            RasVpn.conn_thread.Join();
            vpn.Method = "PPTP";
            await TestPortal.WaitFor(() => vpn.GetVpnStatus());

            await vpn.DisConn();
            Assert.False(main.IsVPNConnected);
            Assert.Empty(RasConnection.GetActiveConnections());
            // The portal drops the vpn session only when its control connection closes, hence the
            // wait.
            await TestPortal.WaitFor(() => Global.restApi.AvailableChk("tester", "static", "", false).Result["result"].ToString() == "OK");
        }

        [Fact]
        public async Task ProxySessionBringsBothListsAndEndsOnKill()
        {
            await TestPortal.LoggedIn();
            var proxy = new SproxyConnect();
            proxy.Init("tester", "D1", "유동 프록시");
            proxy.ProxyProcessStart();
            // Key D1 matters here: the portal sends a dynamic list only for a proxy product of
            // this user with that key.
            await TestPortal.WaitFor(() => proxy.StaticIpList.Count == 2 && proxy.DynamicIpList.Count == 3);
            Assert.Equal(SproxyCmd.CLIENT_CMD_LOGIN_OK, proxy.State);

            var second = new SproxyConnect();
            second.Init("tester", "", "");
            second.ProxyProcessStart();
            // A second proxy login for the same user is refused while the first session is live.
            await TestPortal.WaitFor(() => second.State == SproxyCmd.CLIENT_CMD_ALEADY_LOGGEDIN);

            var without = new SproxyConnect();
            without.Init("vpnonly", "", "");
            without.ProxyProcessStart();
            await TestPortal.WaitFor(() => without.State == SproxyCmd.CLIENT_CMD_LOGIN_FAIL);

            string id = TestPortal.Portal.LiveSessions().Single(s => s.Kind == "proxy").Id;
            // Kill writes the kill message before closing the connection, and the client shows it
            // as StateText.
            Assert.True(await Global.restApi.KillLoggedin(id, "", "tester", ""));
            await TestPortal.WaitFor(() => proxy.State == SproxyCmd.CLIENT_CMD_SERVER_KILL_MSG);
            Assert.Equal("관리자 요청으로 연결이 종료되었습니다.", proxy.StateText);
        }
    }
}
