/*
 * Drives a Windows RAS VPN link through DotRas, using PPTP, L2TP/IPSec or IKEv2 as chosen by
 * Method. Conn first hangs up any link named EntryName, then on a background thread rebuilds the
 * phonebook entry and starts an asynchronous dial. The dial's result arrives in DialCompleted,
 * which either starts the checkers and the svpn process or reports the failure. ReConn hangs up
 * and calls Conn with isReconn set, so that a failed redial does not end the session. DisConn
 * cancels a dial that is in progress, or hangs up an open link, then disposes the dialer. Every
 * lookup of the live link scans the active RAS connections for EntryName.
 */
using DotRas;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ZenmeVan.VPNTool
{
    public class RasVpn : VPN
    {
        /// <summary>
        /// This class writes only 0, 1 or 2 here; SetVpnStatus can store any value.
        /// </summary>
        int status = 0; // 0:VPN 미연결, 1:VPN 연결중, 2:VPN 연결후
        /// <summary>
        /// Set by init and sent as the dial credential together with ConnId.
        /// </summary>
        string _password = "";

        /// <summary>
        /// Static, so it is shared by all instances, and each Conn call overwrites it with its new
        /// thread.
        /// </summary>
        public static Thread conn_thread;
        /// <summary>
        /// Read by the dial handlers and ConnFailed to tell a redial from a first connection.
        /// </summary>
        bool isReconn = false;
        /// <summary>
        /// Replaced on each Conn and disposed by DisConn. DisConn's branches test IsBusy on it.
        /// </summary>
        public RasDialer rasDialer;

        public RasVpn()
        {
            _password = "";
            status = 0;
        }

        public override void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name, string _product_type, string _dynamic_product_key, int _is_multi, string _end_date)
        {
            // Resetting isReconn here lets a new session's ReConn run even if an earlier reconnect
            // never completed.
            _password = _pass;
            isReconn = false;

            base.init(_method, _conn_id, _pass, _server_ip, _product_name, _product_type, _dynamic_product_key, _is_multi, _end_date);
        }

        /// <summary>
        /// Maps a RasConnectionState to Korean status text. It returns an empty string for any
        /// other object and for states that have no case, and the StateChanged handler then keeps
        /// the previous comment.
        /// </summary>
        private string getStateMessage(object state)
        {
            string s = "";
            if (state is RasConnectionState)
            {
                switch ((RasConnectionState)state)
                {
                    case RasConnectionState.OpenPort:
                        s = "통신 포트가 열리려고 합니다.";
                        break;
                    case RasConnectionState.PortOpened:
                        s = "통신 포트가 성공적으로 열렸습니다.";
                        break;
                    case RasConnectionState.ConnectDevice:
                        s = "장치가 연결되려고 합니다.";
                        break;
                    case RasConnectionState.DeviceConnected:
                        s = "장치가 성공적으로 연결되었습니다.";
                        break;
                    case RasConnectionState.AllDevicesConnected:
                        s = "장치 체인 내의 모든 장치가 연결되었으며 물리적 연결이 수립되었습니다.";
                        break;
                    case RasConnectionState.Authenticate:
                        s = "인증 프로세스가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.AuthNotify:
                        s = "인증 이벤트가 발생했습니다.";
                        break;
                    case RasConnectionState.AuthRetry:
                        s = "클라이언트가 추가 인증 시도를 요청했습니다.";
                        break;
                    case RasConnectionState.AuthCallback:
                        s = "원격 액세스 서버가 콜백 번호를 요청했습니다.";
                        break;
                    case RasConnectionState.AuthChangePassword:
                        s = "클라이언트가 계정의 암호를 변경하도록 요청했습니다.";
                        break;
                    case RasConnectionState.AuthProject:
                        s = "프로젝션 단계가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.AuthLinkSpeed:
                        s = "링크 속도 계산 단계가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.AuthAck:
                        s = "인증 요청이 확인 중입니다.";
                        break;
                    case RasConnectionState.ReAuthenticate:
                        s = "콜백 이후 인증 단계가 시작되고 있습니다.";
                        break;
                    case RasConnectionState.Authenticated:
                        s = "클라이언트가 성공적으로 인증을 완료했습니다.";
                        break;
                    case RasConnectionState.PrepareForCallback:
                        s = "콜백을 준비하기 위해 라인이 분리될 예정입니다.";
                        break;
                    case RasConnectionState.WaitForModemReset:
                        s = "클라이언트가 모뎀이 재설정되기를 기다리고 있습니다.";
                        break;
                    case RasConnectionState.WaitForCallback:
                        s = "클라이언트가 원격 액세스 서버로부터의 전화를 기다리고 있습니다.";
                        break;
                    case RasConnectionState.Projected:
                        s = "프로젝션 결과 정보가 사용 가능해졌습니다.";
                        break;
                    case RasConnectionState.StartAuthentication:
                        s = "사용자 인증이 시작되거나 다시 시도되고 있습니다.";
                        break;
                    case RasConnectionState.CallbackComplete:
                        s = "클라이언트가 콜백을 받았으며 인증을 다시 시작하려고 합니다.";
                        break;
                    case RasConnectionState.LogonNetwork:
                        s = "클라이언트가 네트워크에 로그온하고 있습니다.";
                        break;
                    case RasConnectionState.SubEntryConnected:
                        s = "다중 링크 연결 내의 하위 항목이 연결되었습니다.";
                        break;
                    case RasConnectionState.SubEntryDisconnected:
                        s = "다중 링크 연결 내의 하위 항목이 연결이 해제되었습니다.";
                        break;
                    case RasConnectionState.ApplySettings:
                        s = "클라이언트가 설정을 적용하고 있습니다.";
                        break;
                    case RasConnectionState.Interactive:
                        s = "클라이언트가 대화형 상태에 들어갔습니다.";
                        break;
                    case RasConnectionState.RetryAuthentication:
                        s = "클라이언트가 인증을 다시 시도하기 시작했습니다.";
                        break;
                    case RasConnectionState.CallbackSetByCaller:
                        s = "클라이언트가 콜백 상태로 들어갔습니다..";
                        break;
                    case RasConnectionState.PasswordExpired:
                        s = "클라이언트 암호가 만료되었습니다.";
                        break;
                    case RasConnectionState.Connected:
                        s = "클라이언트가 연결되었습니다.";
                        break;
                    case RasConnectionState.Disconnected:
                        s = "클라이언트가 연결을 해제했거나 연결 시도에 실패했습니다.";
                        break;
                }
            }

            return s;
        }

        /// <summary>
        /// Changes nothing unless both strings parse as IP addresses. Only validated addresses are
        /// put into the netsh arguments. netsh is run twice, on the interface named EntryName:
        /// "set" replaces the list with dns1 as primary, then "add" appends dns2 at index 2.
        /// Reversing the two steps would let "set" wipe out dns2. WaitForExit keeps the steps in
        /// order. Exit codes are not checked.
        /// </summary>
        private void setDNS(string dns1, string dns2)
        {
            IPAddress parsedDns;
            if (!IPAddress.TryParse(dns1 ?? "", out parsedDns) || !IPAddress.TryParse(dns2 ?? "", out parsedDns))
            {
                Global.log.Information("Invalid DNS server address");
                return;
            }

            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = "netsh",
                    Arguments = "interface ip set dnsservers \"" + EntryName + "\" static " + dns1 + " primary",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                p.Start();
                p.WaitForExit();
            }

            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo()
                {
                    FileName = "netsh",
                    Arguments = "interface ip add dnsservers \"" + EntryName + "\" " + dns2 + " index=2",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas"
                };
                p.Start();
                p.WaitForExit();
            }
        }

        public override async void ReConn()
        {
            // While a reconnect is pending, from the hang-up on, further calls are ignored;
            // DialCompleted, or a dial that could not be set up, clears the flag. Set before Conn
            // so a timeout or error in the new dial does not run the full disconnect path.
            if (isReconn)
                return;
            isReconn = true;
            IsVPNProcessing = true;
            VPNProcessingComment = "연결이 끊어졌습니다. 다시 연결합니다.";
            Global.log.Information(VPNProcessingComment);

            // The svpn helper is stopped before the RAS link is torn down.
            DisconnectSvpnProcess();

            if (rasDialer != null)
            {
                // HangUp blocks, so it runs on the thread pool. Awaiting it ensures that Conn
                // starts only after the old link is gone.
                await Task.Run(() =>
                {
                    RasConnection activeConn = RasConnection.GetActiveConnections().Where((c) => c.EntryName == EntryName).FirstOrDefault();
                    if (activeConn != null)
                    {
                        activeConn.HangUp();
                    }
                });
            }
            // When rasDialer is null, no hang-up happens above; Conn's ConnClear still hangs up
            // any link named EntryName.
            Conn();
        }

        public override void Conn()
        {
            // Runs synchronously on the caller's thread before the dial thread exists.
            ConnClear();
            conn_thread = new Thread(() =>
            {
                VPNProcessingComment = "VPN을 연결중입니다.";
                status = 1;
                Global.log.Information(VPNProcessingComment);

                // Both handlers capture these locals. StateChanged overwrites them on every state,
                // so DialCompleted sees the code from the last event, which may be 0.
                int last_error_code = 0;
                string last_error_msg = "";


                try
                {
                    if (rasDialer != null)
                    {
                        rasDialer.Dispose();
                        rasDialer = null;
                    }

                    // Deleting the file means the phonebook opened below starts empty, and the
                    // EntryName entry is created fresh on every dial.
                    if (File.Exists(this.phoneBookPath))
                    {
                        File.Delete(this.phoneBookPath);
                    }

                    rasDialer = new RasDialer();
                    RasEntry entry = null;
                    RasDevice dev = null;
                    RasVpnStrategy vpn_strategy = default(RasVpnStrategy);
                    RasPhoneBook pb = new RasPhoneBook();
                    pb.Open(this.phoneBookPath);

                    // With a Method other than these three, CreateVpnEntry gets the default
                    // strategy and a null device. Any exception from the setup is caught below and
                    // passed to ConnFailed.
                    if (this.Method == "PPTP")
                    {
                        vpn_strategy = RasVpnStrategy.PptpOnly;
                        dev = RasDevice.Create("(PPTP)", RasDeviceType.Vpn);
                    }
                    else if (this.Method == "L2TP/IPSec")
                    {
                        vpn_strategy = RasVpnStrategy.L2tpOnly;
                        dev = RasDevice.Create("(L2TP)", RasDeviceType.Vpn);
                    }
                    else if (this.Method == "IKEv2")
                    {
                        vpn_strategy = RasVpnStrategy.IkeV2Only;
                        dev = RasDevice.Create("(IkeV2)", RasDeviceType.Vpn);
                    }

                    entry = RasEntry.CreateVpnEntry(EntryName, ServerIp, vpn_strategy, dev, true);
                    entry.EncryptionType = RasEncryptionType.Optional;

                    // PPTP and L2TP route all traffic through the tunnel and allow the CHAP
                    // family. IKEv2 keeps DotRas's entry defaults.
                    if (this.Method != "IKEv2")
                    {
                        entry.Options.RemoteDefaultGateway = true;
                        entry.Options.RequireChap = true;
                        entry.Options.RequireMSChap = true;
                        entry.Options.RequireMSChap2 = true;
                        entry.Options.SecureLocalFiles = true;
                    }

                    if (this.Method == "L2TP/IPSec")
                    {
                        entry.Options.UsePreSharedKey = true;
                    }

                    entry.PhoneNumber = ServerIp;
                    pb.Entries.Add(entry);

                    // Entry 수정하기
                    if (this.Method == "L2TP/IPSec")
                    {
                        // The pre-shared key is written after the entry has been added to the
                        // phonebook.
                        entry.UpdateCredentials(RasPreSharedKey.Client, "YOUR_L2TP_PRESHARED_KEY");
                    }


                    rasDialer.EntryName = entry.Name;
                    rasDialer.PhoneBookPath = this.phoneBookPath;
                    rasDialer.Credentials = new NetworkCredential(ConnId, _password);
                    // Given in milliseconds: after 20 seconds without completion, DialCompleted
                    // reports TimedOut.
                    rasDialer.Timeout = 20000;
                    rasDialer.StateChanged += (object sender, StateChangedEventArgs e) =>
                    {
                        last_error_code = e.ErrorCode;
                        last_error_msg = e.ErrorMessage;
                        // Only positive codes are logged; state changes without an error go only
                        // to the UI comment.
                        if (e.ErrorCode > 0)
                        {
                            Global.log.Information("RAS Dialer : {0}, {1} : {2}", e.State, e.ErrorCode, e.ErrorMessage);
                        }
                        if (getStateMessage(e.State).Length > 0)
                        {
                            VPNProcessingComment = getStateMessage(e.State);
                        }
                    };
                    // Runs once per dial. A cancel, such as DialAsyncCancel from DisConn, skips
                    // every branch but still clears isReconn.
                    rasDialer.DialCompleted += (object sender, DialCompletedEventArgs e) =>
                    {
                        if (!e.Cancelled)
                        {
                            if (e.TimedOut)
                            {
                                string msg = "RAS Dialer : Connection Time Out";
                                Global.log.Information(msg);

                                Global.restApi.sendErrorLog(string.Format("{0}", last_error_code), msg);

                                // A timeout during a reconnect leaves the session state as it is.
                                // Only a first connection ends the session here.
                                if (!isReconn)
                                {
                                    VPNProcessingComment = "Error : Connection Time Out";
                                    status = 0;
                                    Global.mainViewModel.IsVPNConnected = false;
                                    IsVPNProcessing = false;

                                    Global.vpn.DisconnectVPNProcess(msg);
                                }
                            }
                            else if (e.Error != null)
                            {
                                string msg = "";
                                // The code and the exception text appear only when StateChanged
                                // recorded a positive code; otherwise the message is just "Error".
                                if (last_error_code > 0)
                                {
                                    msg = string.Format("연결에러 [{0}] : {1}", last_error_code, e.Error.Message);
                                }
                                else
                                {
                                    msg = "Error";
                                }

                                Global.log.Information(msg);
                                Global.restApi.sendErrorLog(string.Format("{0}", last_error_code), "");

                                ConnFailed(msg);
                            }
                            else if (e.Connected)
                            {
                                TunnelIP = GetTunnelIp();

                                // The checkers and the svpn client start only when the IP
                                // projection yields an address.
                                if (TunnelIP != null && TunnelIP.Length > 0)
                                {
                                    VPNProcessingComment = "터널이 연결되었습니다.";
                                    Global.log.Information("터널이 연결되었습니다.");

                                    // CustomDNS defaults to false, so a missing option skips
                                    // setDNS.
                                    if (Global.CONFIG["Option"]["CustomDNS"].ToBool(false))
                                    {
                                        setDNS(Global.CONFIG["Option"]["DNS1"].ToString(), Global.CONFIG["Option"]["DNS2"].ToString());
                                    }

                                    this.DisconnectChecker_Start();
                                    this.TrafficChecker_Start();
                                    this.UseTimeChecker_Start();
                                    SvpnClientInit();
                                    SvpnProcessStart();
                                }
                            }
                        }
                        // Cleared after every outcome, so a later drop can start a new ReConn.
                        isReconn = false;
                    };
                    // Returns at once, and the thread then ends; all results come through the two
                    // handlers.
                    rasDialer.DialAsync();
                }
                catch (Exception ex)
                {
                    Global.log.Information(ex.ToString());
                    ConnFailed(ex.Message);
                }
            })
            { IsBackground = true };

            // The thread is a background thread, so it does not keep the process alive on exit.
            conn_thread.Start();
        }

        /// <summary>
        /// A failed dial, or one that could not be set up: outside a reconnect the session ends,
        /// and a reconnect is left for the disconnect checker to try again.
        /// </summary>
        private void ConnFailed(string msg)
        {
            if (!isReconn)
            {
                Global.mainViewModel.IsVPNConnected = false;
                IsVPNProcessing = false;

                Global.vpn.DisconnectVPNProcess(msg);
            }
            isReconn = false;
        }

        /// <summary>
        /// Teardown order: the auto-change thread, the svpn process and the disconnect checker are
        /// all stopped before the RAS link is touched. The dialer is then cancelled or hung up, and
        /// finally disposed.
        /// </summary>
        public override async Task DisConn()
        {
            IsVPNProcessing = true;
            IsVPNDisconnecting = true;
            VPNProcessingComment = "VPN 연결을 끊는 중입니다.";
            // status stays 1 while disconnecting and becomes 0 only at the end.
            status = 1;

            AutoChangeThreadStop();
            
            DisconnectSvpnProcess();
            await this.DisconnectChecker_Stop();
            UnregisterVPNHotKey();

            if (rasDialer != null)
            {
                // IsBusy means a dial is still in progress. Cancelling it makes DialCompleted
                // arrive with Cancelled set, so no failure path runs.
                if (rasDialer.IsBusy)
                {
                    await Task.Run(() =>
                    {
                        rasDialer.DialAsyncCancel();
                    });
                }
                else
                {
                    await Task.Run(() =>
                    {
                        RasConnection activeConn = RasConnection.GetActiveConnections().Where((c) => c.EntryName == EntryName).FirstOrDefault();
                        if (activeConn != null)
                        {
                            activeConn.HangUp();
                        }
                    });
                    // The traffic and use-time checkers are stopped only in this branch, because
                    // they start only after a successful connection.
                    await this.TrafficChecker_Stop();
                    await this.UseTimeChecker_Stop();
                }
            }
      
            if (rasDialer != null)
            {
                rasDialer.Dispose();
                rasDialer = null;
            }

            Global.log.Information("VPN 연결해제");
            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            status = 0;
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;
        }

        /// <summary>
        /// Hangs up synchronously on the caller's thread. Only the first active connection named
        /// EntryName is affected.
        /// </summary>
        public override void ConnClear()
        {
            DisconnectSvpnProcess();

            RasConnection activeConn = RasConnection.GetActiveConnections().Where((c) => c.EntryName == EntryName).FirstOrDefault();
            if (activeConn != null)
            {
                activeConn.HangUp();
            }
        }

        /// <summary>
        /// True only when a link named EntryName exists and reports Connected. A link that is still
        /// dialing gives false.
        /// </summary>
        public override bool GetVpnStatus()
        {
            RasConnection activeConn = RasConnection.GetActiveConnections().Where((c) => c.EntryName == EntryName).FirstOrDefault();
            if (activeConn != null && activeConn.GetConnectionStatus().ConnectionState.Equals(RasConnectionState.Connected))
                return true;

            return false;
        }

        /// <summary>
        /// Overwrites the internal status field and does not check the value.
        /// </summary>
        public override void SetVpnStatus(int vpn_status)
        {
            status = vpn_status;
        }

        /// <summary>
        /// Returns the local address from the link's IP projection. It returns an empty string when
        /// no link named EntryName is active or when the link has no IP projection.
        /// </summary>
        public override string GetTunnelIp()
        {
            RasConnection activeConn = RasConnection.GetActiveConnections().Where((c) => c.EntryName == EntryName).FirstOrDefault();
            if (activeConn != null)
            {
                RasIPInfo ipAddresses = (RasIPInfo)activeConn.GetProjectionInfo(RasProjectionType.IP);
                if (ipAddresses != null)
                {
                    return ipAddresses.IPAddress.ToString();
                }
            }

            return "";
        }
    }
}
