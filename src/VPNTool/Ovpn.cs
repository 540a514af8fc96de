using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeVan.VPNTool
{
    /// <summary>
    /// OpenVPN session: the openvpn program of the install folder (or Option/OpenVPNPath) with
    /// client.ovpn beside it, driven through its management interface, which connects back to
    /// this class on 127.0.0.1 and is handed the credentials when it asks for them.
    /// </summary>
    public class Ovpn : VPN
    {
        int status = 0; // 0:VPN 미연결, 1:VPN 연결중, 2:VPN 연결후
        string _password = "";
        bool isReconn = false;
        Process process;
        StreamWriter management;
        OvpnState lastState;

        public override void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name, string _product_type, string _dynamic_product_key, int _is_multi, string _end_date)
        {
            _password = _pass;
            isReconn = false;

            base.init(_method, _conn_id, _pass, _server_ip, _product_name, _product_type, _dynamic_product_key, _is_multi, _end_date);
        }

        public override async void ReConn()
        {
            // This guard keeps a second redial, from the disconnect checker, the hot key or the
            // auto change, from starting while one is under way. It is cleared on CONNECTED, when
            // Management ends, or when Conn fails.
            if (isReconn)
                return;
            isReconn = true;
            IsVPNProcessing = true;
            VPNProcessingComment = "연결이 끊어졌습니다. 다시 연결합니다.";
            Global.log.Information(VPNProcessingComment);

            // ConnClear can wait up to 5 s for openvpn to exit, so it runs off the calling thread.
            await Task.Run(() => ConnClear());
            Conn();
        }

        public override void Conn()
        {
            // Any earlier process is stopped first, so only one openvpn runs at a time.
            ConnClear();
            VPNProcessingComment = "VPN을 연결중입니다.";
            status = 1;
            Global.log.Information(VPNProcessingComment);

            try
            {
                string program = Global.CONFIG["Option"]["OpenVPNPath"].ToString();
                if (program.Length == 0)
                {
                    // Without the option, the folder is picked by the bitness of the OS, not of
                    // this process.
                    program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Velneto\ObmeVio\" + (Environment.Is64BitOperatingSystem ? "openvpn64" : "openvpn32") + @"\openvpn.exe";
                }

                // Port 0 lets the OS pick a free port, which is then passed to openvpn so it
                // connects back here as a management client.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // --management-hold keeps openvpn waiting until "hold release".
                // --management-query-passwords makes it ask for the credentials over the
                // interface.
                var proc = new Process
                {
                    StartInfo = new ProcessStartInfo(program, string.Format(
                        "--cd \"{0}\" --config client.ovpn --remote {1} --management 127.0.0.1 {2} --management-client --management-hold --management-query-passwords",
                        Path.GetDirectoryName(program), ServerIp, ((IPEndPoint)listener.LocalEndpoint).Port))
                    {
                        // UseShellExecute must be false for CreateNoWindow to take effect.
                        UseShellExecute = false,
                        CreateNoWindow = true
                    },
                    EnableRaisingEvents = true
                };
                // An openvpn that ends before it reaches the management interface stops the wait.
                proc.Exited += (s, e) => listener.Stop();
                proc.Start();
                // process is set before the management thread starts, so Management's
                // stale-process check treats this process as the current one.
                process = proc;
                new Thread(() => Management(listener, proc)) { IsBackground = true }.Start();
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
                // During a redial the failure is only logged, and the disconnect checker tries
                // again.
                if (!isReconn)
                {
                    DisconnectVPNProcess(ex.Message);
                }
                isReconn = false;
            }
        }

        private static string Quote(string value)
        {
            // Backslashes are doubled before quotes are escaped; otherwise the backslash added for
            // a quote would be doubled too. For example, a"b\ becomes "a\"b\\".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Reads openvpn's state lines until it ends; an end before CONNECTED, unless asked for,
        /// ends the session.
        /// </summary>
        private void Management(TcpListener listener, Process proc)
        {
            bool connected = false;
            try
            {
                // If Exited has already stopped the listener, this throws and the code goes
                // straight to the catch.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // The listener stops after the first client, so no second connection can take
                    // the interface.
                    listener.Stop();
                    var reader = new StreamReader(client.GetStream());
                    // AutoFlush and "\n" send each command at once as a line of its own.
                    management = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
                    // "state on" goes before "hold release" so that openvpn reports its states
                    // from the start.
                    management.WriteLine("state on");
                    management.WriteLine("hold release");

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.StartsWith(">PASSWORD:Need 'Auth'"))
                        {
                            management.WriteLine("username \"Auth\" " + Quote(ConnId));
                            management.WriteLine("password \"Auth\" " + Quote(_password));
                        }
                        else if (line.StartsWith(">STATE:"))
                        {
                            lastState = OvpnState.Parse(line.Substring(">STATE:".Length));
                            VPNProcessingComment = "OpenVPN : " + lastState.Name;
                            // connected limits the post-connect steps to the first CONNECTED of
                            // this process; later CONNECTED lines only update lastState.
                            if (lastState.Name == "CONNECTED" && !connected)
                            {
                                connected = true;
                                isReconn = false;
                                // lastState was set above, so this reads the local IP from this
                                // CONNECTED line.
                                TunnelIP = GetTunnelIp();
                                VPNProcessingComment = "터널이 연결되었습니다.";
                                Global.log.Information("터널이 연결되었습니다.");

                                this.DisconnectChecker_Start();
                                this.TrafficChecker_Start();
                                this.UseTimeChecker_Start();
                                SvpnClientInit();
                                SvpnProcessStart();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Global.log.Information("OpenVPN : " + ex.Message);
            }

            // A process that ConnClear has already replaced or cleared is stale, and its end must
            // not tear down the current session.
            if (proc != process)
            {
                return;
            }
            lastState = null;
            // A failed redial is only logged, and the disconnect checker tries again.
            if (!connected && !isReconn && !IsVPNDisconnecting)
            {
                DisconnectVPNProcess("OpenVPN 연결에 실패했습니다.");
            }
            isReconn = false;
        }

        public override async Task DisConn()
        {
            IsVPNProcessing = true;
            // This is set first, so the disconnect checker and Management treat the coming exit as
            // one that was asked for.
            IsVPNDisconnecting = true;
            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            status = 1;

            AutoChangeThreadStop();
            // The checker stops before ConnClear, so it cannot redial the tunnel being closed.
            await this.DisconnectChecker_Stop();
            UnregisterVPNHotKey();
            await Task.Run(() => ConnClear());
            await this.TrafficChecker_Stop();
            await this.UseTimeChecker_Stop();

            Global.log.Information("VPN 연결해제");
            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }

        /// <summary>
        /// Asks openvpn to stop through the management interface, then ends the process.
        /// </summary>
        public override void ConnClear()
        {
            DisconnectSvpnProcess();

            // process is swapped out first, so the Management thread of that process sees it as
            // stale once it ends.
            Process proc = process;
            process = null;
            lastState = null;
            if (proc == null)
            {
                return;
            }

            try
            {
                // A write on a closed interface throws. That is only logged, and the process still
                // gets the wait and the kill.
                management?.WriteLine("signal SIGTERM");
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.Message);
            }
            // openvpn gets up to 5 s to stop on its own before it is killed.
            if (!proc.WaitForExit(5000))
            {
                proc.Kill();
            }
        }

        public override bool GetVpnStatus()
        {
            // lastState is null between sessions, so this is true only while the last state line
            // read was CONNECTED.
            return lastState != null && lastState.Name == "CONNECTED";
        }

        public override void SetVpnStatus(int vpn_status)
        {
            status = vpn_status;
        }

        public override string GetTunnelIp()
        {
            return lastState?.LocalIp ?? "";
        }
    }
}
