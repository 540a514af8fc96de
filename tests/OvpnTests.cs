using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Xunit;
using ZenmeVan;
using ZenmeVan.VPNTool;

namespace ObmeVio.Tests
{
    public class OvpnTests
    {
        private static Process Start(string file, string args, string dir)
        {
            return Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false });
        }

        private static void Run(string file, string args, string dir)
        {
            using (Process process = Start(file, args, dir))
            {
                process.WaitForExit();
            }
        }

        private static bool TunnelUp(string ip)
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == ip));
        }

        /// <summary>
        /// A real openvpn server on loopback, with a CA and server certificate made here; the
        /// client folder holds a copy of openvpn, the shipped client.ovpn and the CA.
        /// </summary>
        [Fact]
        public async Task OvpnConnectsToAnOpenvpnServerAndDisconnects()
        {
            await TestPortal.LoggedIn();
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The CA is valid for two days. -nodes leaves the keys unencrypted, so the server
            // starts without a passphrase prompt.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 2 -subj /CN=ca", dir);
            Run("openssl", "req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=server", dir);
            File.WriteAllText(Path.Combine(dir, "ext"), "extendedKeyUsage=serverAuth\nkeyUsage=digitalSignature,keyEncipherment\n");
            Run("openssl", "x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 2 -extfile ext", dir);
            // The openvpn binary and client.ovpn are copied beside ca.crt. OpenVPNPath is then
            // pointed at this copy.
            Run("cp", "/usr/sbin/openvpn " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "openvpn", "client.ovpn") + " .", dir);

            using (Process server = Start("openvpn", "--dev tun --proto udp --local 127.0.0.1 --port 1194 --server 10.89.0.0 255.255.255.0 --topology subnet --ca ca.crt --cert server.crt --key server.key --dh none --verify-client-cert none --auth-user-pass-verify /bin/true via-env --script-security 2 --disable-dco --verb 0", dir))
            {
                try
                {
                    Global.CONFIG["Option"]["OpenVPNPath"] = Path.Combine(dir, "openvpn");
                    var vpn = new Ovpn();
                    Global.vpn = vpn;
                    vpn.init("OpenVPN", "OBMEVIO@tester", "secret", "127.0.0.1", "고정 IP", "static", "", 0, "2099-12-31");
                    vpn.Conn();

                    // The wait is 40 seconds instead of the default 20, to leave room for the TLS
                    // handshake and tun setup.
                    await TestPortal.WaitFor(() => Global.mainViewModel.IsVPNConnected, 40);
                    Assert.Equal("10.89.0.2", vpn.TunnelIP);
                    Assert.True(vpn.GetVpnStatus() && TunnelUp("10.89.0.2"));

                    await vpn.DisConn();
                    Assert.False(vpn.GetVpnStatus() || Global.mainViewModel.IsVPNConnected || TunnelUp("10.89.0.2"));
                }
                finally
                {
                    // The server is killed even when an assertion fails, so port 1194 is free for
                    // the next run.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void OvpnStateLineNeedsFiveFields()
        {
            Assert.Equal("10.8.0.6", OvpnState.Parse("1700000000,CONNECTED,SUCCESS,10.8.0.6,127.0.0.1,1194,,").LocalIp);
            // A state line with fewer than five fields throws instead of giving a partial state.
            Assert.Throws<IndexOutOfRangeException>(() => OvpnState.Parse("1700000000,CONNECTED,SUCCESS"));
        }
    }
}
