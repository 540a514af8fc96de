using MaterialDesignThemes.Wpf;
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ZenmeVan.ViewModel;

namespace ZenmeVan.VPNTool
{
    /// <summary>
    /// A VPN session as the views show it; the subclasses dial, and this class runs what follows
    /// a tunnel: the checkers, the Svpn session with the control service, the hot key.
    /// </summary>
    public abstract class VPN : ViewModelBase
    {
        private bool _IsVPNProcessing;
        public bool IsVPNProcessing { get { return _IsVPNProcessing; } set { SetProperty(ref _IsVPNProcessing, value); } }

        private bool _IsVPNDisconnecting;
        public bool IsVPNDisconnecting { get { return _IsVPNDisconnecting; } set { SetProperty(ref _IsVPNDisconnecting, value); } }

        private string _VPNProcessingComment;
        public string VPNProcessingComment { get { return _VPNProcessingComment; } set { SetProperty(ref _VPNProcessingComment, value); } }

        private string _VPNUseTime;
        public string VPNUseTime { get { return _VPNUseTime; } set { SetProperty(ref _VPNUseTime, value); } }

        private string _VPNUploadTraffic;
        public string VPNUploadTraffic { get { return _VPNUploadTraffic; } set { SetProperty(ref _VPNUploadTraffic, value); } }

        private string _VPNDownloadTraffic;
        public string VPNDownloadTraffic { get { return _VPNDownloadTraffic; } set { SetProperty(ref _VPNDownloadTraffic, value); } }

        private string _TunnelIP;
        public string TunnelIP { get { return _TunnelIP; } set { SetProperty(ref _TunnelIP, value); } }

        private string _ServerIp;
        public string ServerIp { get { return _ServerIp; } set { SetProperty(ref _ServerIp, value); } }

        private string _ProductName;
        public string ProductName { get { return _ProductName; } set { SetProperty(ref _ProductName, value); } }

        public string Method { get; set; }
        public string ConnId { get; set; }
        public string ActualConnId { get; set; }
        public string ProductType { get; set; }
        public string DynamicProductKey { get; set; }
        public int IsMulti { get; set; }
        public string ExpireDate { get; set; }

        /// <summary>
        /// The RAS entry's name.
        /// </summary>
        public string EntryName { get; } = "ObmeVio";

        public string phoneBookPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObmeVio", "ObmeVio.pbk");

        protected VPN()
        {
            // Global.mainViewModel must exist before a session is built, since the constructor
            // clears its connected flag.
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = true;
            IsVPNDisconnecting = false;
            VPNProcessingComment = "VPN 연결 대기중입니다.";
            VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", 0, 0, 0);
            VPNUploadTraffic = Global.HumanReadableTraffic(0);
            VPNDownloadTraffic = Global.HumanReadableTraffic(0);
        }

        /// <summary>
        /// The subclasses keep the password for their dial.
        /// </summary>
        public virtual void init(string _method, string _conn_id, string _pass, string _server_ip, string _product_name, string _product_type, string _dynamic_product_key, int _is_multi, string _end_date)
        {
            Method = _method;
            ConnId = _conn_id;
            // Strips the "HostKey@" prefix so ActualConnId holds the bare id; the full ConnId is
            // still what is sent as the dial user name.
            ActualConnId = _conn_id.Replace(Global.HostKey + "@", "");
            ServerIp = _server_ip;
            ProductName = _product_name;
            ProductType = _product_type;
            DynamicProductKey = _dynamic_product_key;
            IsMulti = _is_multi;
            ExpireDate = _end_date;

            // Each init registers the hot key again; RegisterVPNHotKey first ends any earlier
            // registration.
            RegisterVPNHotKey();
        }

        public abstract void ReConn();
        public abstract void Conn();
        public abstract Task DisConn();
        public abstract void ConnClear();
        public abstract bool GetVpnStatus();
        public abstract void SetVpnStatus(int vpn_status);
        public abstract string GetTunnelIp();

        /// <summary>
        /// Runs a tick every interval on a background task until stopped; a second start
        /// restarts it.
        /// </summary>
        private class Checker
        {
            private CancellationTokenSource cancel;
            private Task task = Task.FromResult(0);

            public void Start(TimeSpan interval, Action tick)
            {
                // The old loop is cancelled without being awaited before the new one starts.
                _ = Stop();
                cancel = new CancellationTokenSource();
                CancellationToken token = cancel.Token;
                task = Task.Run(async () =>
                {
                    while (true)
                    {
                        // The delay comes before the tick, so the first tick lands one interval
                        // after Start. Cancelling ends the loop through the delay throwing.
                        await Task.Delay(interval, token);
                        // A tick that throws is logged, and the loop goes on.
                        try { tick(); }
                        catch (Exception ex) { Global.log.Information(ex.ToString()); }
                    }
                });
            }

            public async Task Stop()
            {
                cancel?.Cancel();
                // Cancellation ends the task with an OperationCanceledException, which is
                // swallowed here. A Stop before any Start awaits a task that is already done.
                try { await task; }
                catch (OperationCanceledException) { }
            }
        }

        private readonly Checker disconnectChecker = new Checker();
        private readonly Checker trafficChecker = new Checker();
        private readonly Checker useTimeChecker = new Checker();
        private readonly Checker autoChangeChecker = new Checker();

        /// <summary>
        /// A dropped tunnel is dialled again unless a disconnect is under way.
        /// </summary>
        public void DisconnectChecker_Start()
        {
            disconnectChecker.Start(TimeSpan.FromSeconds(3), () =>
            {
                // This ticks every 3 s. Ovpn's ReConn ignores the call while a redial is under
                // way.
                if (!IsVPNDisconnecting && !GetVpnStatus())
                {
                    ReConn();
                }
            });
        }

        public Task DisconnectChecker_Stop()
        {
            return disconnectChecker.Stop();
        }

        /// <summary>
        /// Bytes sent and received since connect on the interface that holds the tunnel's IP.
        /// </summary>
        public void TrafficChecker_Start()
        {
            string tunnelIp = TunnelIP;
            // The interface is matched by the text of the tunnel IP. With no match, as when
            // TunnelIP is empty, the traffic stays at zero.
            NetworkInterface tunnel = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.ToString() == tunnelIp));
            if (tunnel == null)
            {
                return;
            }

            IPv4InterfaceStatistics first = tunnel.GetIPv4Statistics();
            // Counts are relative to the interface totals at start: 10000 bytes sent at start and
            // 12048 now shows 2048.
            long sent = first.BytesSent, received = first.BytesReceived;
            trafficChecker.Start(TimeSpan.FromSeconds(1), () =>
            {
                IPv4InterfaceStatistics now = tunnel.GetIPv4Statistics();
                VPNUploadTraffic = Global.HumanReadableTraffic(now.BytesSent - sent);
                VPNDownloadTraffic = Global.HumanReadableTraffic(now.BytesReceived - received);
            });
        }

        public Task TrafficChecker_Stop()
        {
            return trafficChecker.Stop();
        }

        public void UseTimeChecker_Start()
        {
            DateTime connected = DateTime.Now;
            useTimeChecker.Start(TimeSpan.FromSeconds(1), () =>
            {
                TimeSpan used = DateTime.Now - connected;
                // TotalHours lets hours run past 24, so 26 h 5 min 3 s shows 26:05:03.
                VPNUseTime = string.Format("{0:00}:{1:00}:{2:00}", (int)used.TotalHours, used.Minutes, used.Seconds);
            });
        }

        public Task UseTimeChecker_Stop()
        {
            return useTimeChecker.Stop();
        }

        /// <summary>
        /// With Option/VPNAutoChange, the IP changes every Option/VPNAutoChangeMin minutes.
        /// </summary>
        private void AutoChangeThreadStart()
        {
            if (Global.CONFIG["Option"]["VPNAutoChange"].ToBool(false))
            {
                // A value below 1 or an invalid one becomes 1 minute, so "0" gives 1 and "15"
                // gives 15. Each tick redials through ReConn.
                autoChangeChecker.Start(TimeSpan.FromMinutes(Math.Max(1, Global.CONFIG["Option"]["VPNAutoChangeMin"].ToInt(1))), ReConn);
            }
        }

        public void AutoChangeThreadStop()
        {
            _ = autoChangeChecker.Stop();
        }

        private TcpClient svpnClient;

        public void SvpnClientInit()
        {
            // Any earlier client is closed first, so only one control session runs.
            DisconnectSvpnProcess();
            svpnClient = new TcpClient();
        }

        /// <summary>
        /// Logs in to the control service over the tunnel; its acceptance shows the VPN
        /// connected, and its kill ends the VPN with the server's message.
        /// </summary>
        public void SvpnProcessStart()
        {
            // The thread keeps its own client, so a later SvpnClientInit ends this thread's reads
            // and not the new session's.
            TcpClient client = svpnClient;
            new Thread(() =>
            {
                try
                {
                    client.Connect(Global.PRODUCT_INFO["SVPN"]["host"].ToString(), (int)Global.PRODUCT_INFO["SVPN"]["port"]);
                    NetworkStream stream = client.GetStream();
                    SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_LOGIN, ConnId, TunnelIP, ServerIp, ProductType, DynamicProductKey);
                    while (true)
                    {
                        string[] fields;
                        // Commands other than these are read and ignored.
                        switch (SproxyFrame.Read(stream, out fields))
                        {
                            case SproxyCmd.CLIENT_CMD_LOGIN_OK:
                                VPNProcessingComment = "VPN이 연결되었습니다.";
                                // Only the login acceptance marks the VPN connected; a tunnel
                                // alone leaves IsVPNProcessing set.
                                SetVpnStatus(2);
                                Global.mainViewModel.IsVPNConnected = true;
                                IsVPNProcessing = false;
                                // The auto change starts only once the server has accepted the
                                // login.
                                AutoChangeThreadStart();
                                break;
                            case SproxyCmd.CLIENT_CMD_SOCKET_PING:
                                SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_SOCKET_PONG);
                                break;
                            case SproxyCmd.CLIENT_CMD_SERVER_KILL:
                            case SproxyCmd.CLIENT_CMD_SERVER_KILL_MSG:
                                // An empty first field falls back to the fixed message, and the
                                // thread ends here.
                                DisconnectVPNProcess(fields[0].Length > 0 ? fields[0] : "서버에서 연결을 종료하였습니다.");
                                return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Closing the client from DisconnectSvpnProcess also ends up here.
                    Global.log.Information("Svpn : " + ex.Message);
                }
            }) { IsBackground = true }.Start();
        }

        public void DisconnectSvpnProcess()
        {
            svpnClient?.Close();
            svpnClient = null;
        }

        /// <summary>
        /// Ends the session that the server or a failed dial ended, and tells the user why.
        /// </summary>
        public async void DisconnectVPNProcess(string msg)
        {
            // This is set first, so the disconnect checker does not redial while the session is
            // stopping.
            IsVPNDisconnecting = true;
            AutoChangeThreadStop();
            DisconnectSvpnProcess();
            UnregisterVPNHotKey();
            await DisconnectChecker_Stop();
            await TrafficChecker_Stop();
            await UseTimeChecker_Stop();
            // ConnClear may block, so it runs off the calling thread.
            await Task.Run(() => ConnClear());

            Global.log.Information("VPN 연결해제 : " + msg);
            VPNProcessingComment = "VPN 연결을 끊었습니다.";
            SetVpnStatus(0);
            Global.mainViewModel.IsVPNConnected = false;
            IsVPNProcessing = false;

            // This may be called from the management or Svpn thread, so the UI work goes through
            // the dispatcher. Invoke returns the lambda's task, so this waits until the alert
            // closes.
            await MainWindow._Dispatcher.Invoke(async () =>
            {
                MainWindow._MainWindow.Content_View.Visibility = System.Windows.Visibility.Collapsed;
                await DialogHost.Show(new AlertMessage(msg, "알림"), "MainWindow");
            });
        }

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern int GetMessage(out HotKeyMessage lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool PostThreadMessage(uint idThread, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        private struct HotKeyMessage
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int x;
            public int y;
        }

        private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, WM_HOTKEY = 0x312, WM_QUIT = 0x12;
        private uint hotKeyThreadId;

        /// <summary>
        /// With Option/UseIpChangeHotKey, Ctrl+Alt and the letter Option/IpChangeHotKey change
        /// the IP from anywhere; the key lives on a thread of its own with a message loop.
        /// </summary>
        public void RegisterVPNHotKey()
        {
            // Any earlier key thread is ended first.
            UnregisterVPNHotKey();
            string key = Global.CONFIG["Option"]["IpChangeHotKey"].ToString().ToUpperInvariant();
            if (!Global.CONFIG["Option"]["UseIpChangeHotKey"].ToBool(false) || key.Length == 0)
            {
                return;
            }

            new Thread(() =>
            {
                // The id is stored so that UnregisterVPNHotKey can post WM_QUIT. A key registered
                // with no window posts WM_HOTKEY to this thread, which is why the loop runs here.
                hotKeyThreadId = GetCurrentThreadId();
                // Only the first letter counts. The virtual-key codes of A to Z equal the
                // uppercase letters, which is why the key was upper-cased.
                if (!RegisterHotKey(IntPtr.Zero, 1, MOD_CONTROL | MOD_ALT, key[0]))
                {
                    Global.log.Information("IP 변경 단축키를 등록하지 못했습니다.");
                    return;
                }

                HotKeyMessage message;
                // GetMessage answers 0 on WM_QUIT and -1 on error, and both end the loop. The key
                // is then freed on the thread that registered it.
                while (GetMessage(out message, IntPtr.Zero, 0, 0) > 0)
                {
                    if (message.message == WM_HOTKEY)
                    {
                        ReConn();
                    }
                }
                UnregisterHotKey(IntPtr.Zero, 1);
            }) { IsBackground = true }.Start();
        }

        public void UnregisterVPNHotKey()
        {
            if (hotKeyThreadId != 0)
            {
                // Posting WM_QUIT to the key thread ends its message loop.
                PostThreadMessage(hotKeyThreadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
                hotKeyThreadId = 0;
            }
        }
    }
}
