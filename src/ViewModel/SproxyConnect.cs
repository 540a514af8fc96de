using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace ZenmeVan.ViewModel
{
    /// <summary>
    /// A proxy session with the control service: login, then the static and dynamic IP lists.
    /// </summary>
    public class SproxyConnect : ViewModelBase
    {
        public string Userid { get; private set; }
        public string DynamicProductKey { get; private set; }
        public string DynamicProductName { get; private set; }

        private SproxyCmd _State;
        public SproxyCmd State { get { return _State; } set { SetProperty(ref _State, value); } }

        private string _StateText;
        public string StateText { get { return _StateText; } set { SetProperty(ref _StateText, value); } }

        private List<string> _StaticIpList = new List<string>();
        public List<string> StaticIpList { get { return _StaticIpList; } set { SetProperty(ref _StaticIpList, value); } }

        private List<string> _DynamicIpList = new List<string>();
        public List<string> DynamicIpList { get { return _DynamicIpList; } set { SetProperty(ref _DynamicIpList, value); } }

        private TcpClient client;

        /// <summary>
        /// Must be called before ProxyProcessStart, since the login frame sends Userid and
        /// DynamicProductKey.
        /// </summary>
        public void Init(string userid, string dynamicProductKey, string dynamicProductName)
        {
            Userid = userid;
            DynamicProductKey = dynamicProductKey;
            DynamicProductName = dynamicProductName;
        }

        private void SetState(SproxyCmd state, string text)
        {
            State = state;
            StateText = text;
        }

        public void ProxyProcessStart()
        {
            client = new TcpClient();
            // A fresh client and a background thread are used for each start. State and list
            // changes are raised from this thread, not from the UI thread.
            new Thread(Session) { IsBackground = true }.Start(client);
        }

        /// <summary>
        /// Ends the session; the server then drops it from its live sessions.
        /// </summary>
        public void ProxyProcessStop()
        {
            // Closing the socket makes reads on its stream fail, which ends the Session loop
            // through its catch and leaves the state at DISCONNECTED.
            client?.Close();
        }

        private void Session(object state)
        {
            var session = (TcpClient)state;
            SetState(SproxyCmd.CLIENT_CMD_TRY_CONNECT, "프록시 서버에 연결중입니다.");
            NetworkStream stream;
            try
            {
                // The host and port come from PRODUCT_INFO, so Refresh must have loaded it first.
                // A missing entry throws here and ends as FAIL_CONNECT.
                session.Connect(Global.PRODUCT_INFO["SPROXY"]["host"].ToString(), (int)Global.PRODUCT_INFO["SPROXY"]["port"]);
                stream = session.GetStream();
                SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_LOGIN, Userid, DynamicProductKey);
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
                SetState(SproxyCmd.CLIENT_CMD_FAIL_CONNECT, "프록시 서버에 연결하지 못했습니다.");
                return;
            }

            // Addresses are buffered until the matching END frame, so the public lists are
            // replaced whole and never seen half-filled.
            var staticIps = new List<string>();
            var dynamicIps = new List<string>();
            try
            {
                while (true)
                {
                    string[] fields;
                    SproxyCmd cmd = SproxyFrame.Read(stream, out fields);
                    // Commands not listed here are ignored, and the loop keeps reading.
                    switch (cmd)
                    {
                        case SproxyCmd.CLIENT_CMD_LOGIN_OK:
                            SetState(cmd, "프록시에 연결되었습니다.");
                            // The session is started before the lists are asked for. Without a
                            // dynamic product key, the dynamic list is never requested and stays
                            // empty.
                            SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_SESSION_START);
                            SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_GETSTATICIPLIST);
                            if (!string.IsNullOrEmpty(DynamicProductKey))
                            {
                                SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_GETDYNAMICIPLIST, DynamicProductKey);
                            }
                            break;
                        case SproxyCmd.CLIENT_CMD_ALEADY_LOGGEDIN:
                            SetState(cmd, "이미 접속중인 프록시 세션이 있습니다.");
                            // Returning after Close skips the catch, so the state set just above
                            // stays visible.
                            session.Close();
                            return;
                        case SproxyCmd.CLIENT_CMD_LOGIN_FAIL:
                            SetState(cmd, "사용 가능한 프록시 상품이 없습니다.");
                            session.Close();
                            return;
                        case SproxyCmd.CLIENT_CMD_SETSTATICIPLIST:
                            staticIps.Add(fields[0]);
                            break;
                        case SproxyCmd.CLIENT_CMD_SETSTATIC_END:
                            StaticIpList = staticIps;
                            // A new buffer is started so that later frames do not change the list
                            // already published.
                            staticIps = new List<string>();
                            break;
                        case SproxyCmd.CLIENT_CMD_SETDYNAMICIPLIST:
                            dynamicIps.Add(fields[0]);
                            break;
                        case SproxyCmd.CLIENT_CMD_SETDYNAMIC_END:
                            DynamicIpList = dynamicIps;
                            dynamicIps = new List<string>();
                            break;
                        case SproxyCmd.CLIENT_CMD_SOCKET_PING:
                            SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_SOCKET_PONG);
                            break;
                        case SproxyCmd.CLIENT_CMD_SERVER_KILL:
                        case SproxyCmd.CLIENT_CMD_SERVER_KILL_MSG:
                            // The server's own text in the first field is shown when it is
                            // non-empty.
                            SetState(cmd, fields[0].Length > 0 ? fields[0] : "서버에서 연결을 종료하였습니다.");
                            session.Close();
                            return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading, including a Stop from this side, ends the session as
                // DISCONNECTED.
                Global.log.Information("Sproxy : " + ex.Message);
                SetState(SproxyCmd.CLIENT_CMD_DISCONNECTED, "프록시 서버와 연결이 끊어졌습니다.");
            }
        }
    }
}
