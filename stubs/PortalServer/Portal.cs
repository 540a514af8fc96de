// Replacement for the portal's REST API and its control service, for runs and tests on this
// machine: users, products, server lists and proxy IP lists come from portal-data.json beside it;
// the live VPN and proxy sessions are kept in one store that the API's checks read.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ZenmeVan.ViewModel;

namespace PortalServer
{
    public class Session
    {
        public string Id, Kind, UserId, Username, ServerIp, TunnelIp, ProductIp;
        public TcpClient Client;
    }

    public class Portal
    {
        public const int PptpPort = 1723;

        private readonly JObject data;
        private readonly string errorLogPath;
        private readonly List<Session> sessions = new List<Session>();
        private readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private readonly Random random = new Random();
        private int lastSessionId;

        public Portal(string dataPath)
        {
            data = JObject.Parse(File.ReadAllText(dataPath));
            errorLogPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(dataPath)), "portal-errors.log");
        }

        /// <summary>
        /// The store's live sessions as they stand.
        /// </summary>
        public List<Session> LiveSessions()
        {
            lock (sessions) return sessions.ToList();
        }

        public static void Main(string[] args)
        {
            var portal = new Portal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal-data.json"));
            portal.Start(int.Parse(args[0]));
            Console.WriteLine("Portal API on http://127.0.0.1:{0}/, control service and PPTP port listening", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int apiPort)
        {
            var http = new HttpListener();
            http.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", apiPort));
            http.Start();
            Run(() => { while (true) { HttpListenerContext context = http.GetContext(); Run(() => Answer(context)); } });
            Listen((int)data["product_info"]["SVPN"]["port"], client => Control(client, false));
            Listen((int)data["product_info"]["SPROXY"]["port"], client => Control(client, true));
            // Holds each tunnel that the RAS stand-in dials until either side closes it.
            Listen(PptpPort, client => { while (client.GetStream().Read(new byte[256], 0, 256) > 0) { } });
        }

        private static void Run(Action action)
        {
            new Thread(() => action()) { IsBackground = true }.Start();
        }

        private static void Listen(int port, Action<TcpClient> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Run(() =>
                    {
                        try { serve(client); }
                        catch (Exception) { }
                        finally { client.Close(); }
                    });
                }
            });
        }

        private void Answer(HttpListenerContext context)
        {
            JObject request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            string action = context.Request.Url.Segments.Last();
            string user;
            string auth = context.Request.Headers["Authorization"] ?? "";
            lock (tokens) tokens.TryGetValue(auth.Replace("Bearer ", ""), out user);

            JObject answer = action == "login" ? Login(request)
                : action == "version" ? (JObject)data["version"]
                : user == null ? null
                : Call(action, request, user);
            context.Response.StatusCode = answer == null ? 401 : 200;
            byte[] body = Encoding.UTF8.GetBytes((answer ?? new JObject()).ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private JObject Login(JObject request)
        {
            JToken found = data["users"].FirstOrDefault(u => (string)u["userid"] == (string)request["userid"] && (string)u["password"] == (string)request["password"]);
            if (found == null)
            {
                return new JObject { ["result"] = "FAIL", ["message"] = "아이디 또는 비밀번호가 일치하지 않습니다." };
            }

            string access = Guid.NewGuid().ToString("N");
            lock (tokens) tokens[access] = (string)found["userid"];
            return new JObject
            {
                ["result"] = "OK",
                ["access_token"] = access,
                ["refresh_token"] = Guid.NewGuid().ToString("N"),
                ["userinfo"] = new JObject { ["userid"] = found["userid"], ["name"] = found["name"] }
            };
        }

        private JObject Call(string action, JObject request, string user)
        {
            switch (action)
            {
                case "products":
                    var products = new JArray(Products(user).Select(p =>
                    {
                        var row = (JObject)p.DeepClone();
                        row["diff"] = (DateTime.Parse((string)p["end_date"]) - DateTime.Today).Days;
                        return row;
                    }));
                    return new JObject
                    {
                        ["products"] = products,
                        ["product_info"] = data["product_info"],
                        ["static_server_list"] = data["static_server_list"],
                        ["premium_server_list"] = data["premium_server_list"]
                    };
                case "available":
                    return Available((string)request["userid"], (string)request["product_type"], (string)request["dynamic_product_key"] ?? "");
                case "password":
                    return new JObject { ["password"] = Guid.NewGuid().ToString("N").Substring(0, 12) };
                case "kill":
                    return new JObject { ["result"] = Kill((string)request["radacctid"], "관리자 요청으로 연결이 종료되었습니다.") ? "OK" : "FAIL" };
                case "errorlog":
                    lock (errorLogPath) File.AppendAllText(errorLogPath, string.Format("{0:s} {1} [{2}] {3}\n", DateTime.Now, user, request["code"], request["msg"]));
                    return new JObject { ["result"] = "OK" };
                case "proxyupdate":
                    return new JObject { ["update"] = data["proxy_update"] };
            }
            return new JObject { ["result"] = "FAIL" };
        }

        private IEnumerable<JToken> Products(string userid)
        {
            return data["products"].Where(p => (string)p["userid"] == userid);
        }

        private static bool InDates(JToken product)
        {
            return DateTime.Parse((string)product["begin_date"]) <= DateTime.Today && DateTime.Today <= DateTime.Parse((string)product["end_date"]);
        }

        private bool HasProxy(string userid)
        {
            return Products(userid).Any(p => (string)p["product_type"] == "proxy" && InDates(p));
        }

        private JToken Product(string userid, string productType, string dynamicProductKey)
        {
            return Products(userid).FirstOrDefault(p => (string)p["product_type"] == productType && (string)p["dynamic_product_key"] == dynamicProductKey);
        }

        private JObject Available(string userid, string productType, string dynamicProductKey)
        {
            if (productType == "proxy")
            {
                return new JObject { ["result"] = HasProxy(userid) ? "OK" : "NO_PROXY_IP" };
            }

            JToken product = Product(userid, productType, dynamicProductKey);
            if (product == null)
            {
                return new JObject { ["result"] = "FAIL" };
            }
            if (!InDates(product))
            {
                return new JObject { ["result"] = "NO_IP", ["pay_url"] = data["pay_url"] };
            }

            lock (sessions)
            {
                Session mine = sessions.FirstOrDefault(s => s.Kind == "vpn" && s.UserId == userid);
                if (mine != null)
                {
                    return new JObject
                    {
                        ["result"] = "ALEADY_LOGGED_IN",
                        ["radacctid"] = mine.Id,
                        ["server_ip"] = mine.ServerIp,
                        ["username"] = mine.Username,
                        ["tunnel_ip"] = mine.TunnelIp
                    };
                }
                if (sessions.Any(s => s.UserId != userid && s.ProductIp != null && s.ProductIp == (string)product["ip"]))
                {
                    return new JObject { ["result"] = "ALEADY_USE_IP" };
                }

                string list = productType.Contains("premium") ? "premium_server_list" : "static_server_list";
                return new JObject
                {
                    ["result"] = "OK",
                    ["goodserver"] = data[list].Select(s => (string)s).OrderBy(s => sessions.Count(x => x.ServerIp == s)).First()
                };
            }
        }

        /// <summary>
        /// Ends a live session with the server's message to its client.
        /// </summary>
        private bool Kill(string radacctid, string message)
        {
            Session session;
            lock (sessions)
            {
                session = sessions.FirstOrDefault(s => s.Id == radacctid);
                sessions.Remove(session);
            }
            if (session == null)
            {
                return false;
            }

            try { SproxyFrame.Write(session.Client.GetStream(), SproxyCmd.CLIENT_CMD_SERVER_KILL_MSG, message); }
            catch (Exception) { }
            session.Client.Close();
            return true;
        }

        /// <summary>
        /// The control service: the VPN side records the Svpn login of a tunnel; the proxy side
        /// logs in a user with a proxy product and hands out the IP lists. Both ping.
        /// </summary>
        private void Control(TcpClient client, bool proxy)
        {
            NetworkStream stream = client.GetStream();
            Session session = null;
            try
            {
                while (true)
                {
                    string[] f;
                    switch (SproxyFrame.Read(stream, out f))
                    {
                        case SproxyCmd.CLIENT_CMD_LOGIN:
                            SproxyCmd answer = proxy ? ProxyLogin(f[0], out session) : VpnLogin(f, out session);
                            if (session != null)
                            {
                                session.Id = Interlocked.Increment(ref lastSessionId).ToString();
                                session.Client = client;
                                lock (sessions) sessions.Add(session);
                                Run(() => Ping(session));
                            }
                            SproxyFrame.Write(stream, answer);
                            if (session == null)
                            {
                                return;
                            }
                            break;
                        case SproxyCmd.CLIENT_CMD_GETSTATICIPLIST:
                            Send(stream, data["static_ip_list"], SproxyCmd.CLIENT_CMD_SETSTATICIPLIST, SproxyCmd.CLIENT_CMD_SETSTATIC_END);
                            break;
                        case SproxyCmd.CLIENT_CMD_GETDYNAMICIPLIST:
                            if (session != null && Product(session.UserId, "proxy", f[0]) != null)
                            {
                                Send(stream, data["dynamic_ip_list"][f[0]], SproxyCmd.CLIENT_CMD_SETDYNAMICIPLIST, SproxyCmd.CLIENT_CMD_SETDYNAMIC_END);
                            }
                            break;
                        case SproxyCmd.CLIENT_CMD_SOCKET_PING:
                            SproxyFrame.Write(stream, SproxyCmd.CLIENT_CMD_SOCKET_PONG);
                            break;
                    }
                }
            }
            finally
            {
                lock (sessions) sessions.Remove(session);
            }
        }

        private static void Send(NetworkStream stream, JToken list, SproxyCmd item, SproxyCmd end)
        {
            foreach (JToken ip in list ?? new JArray())
            {
                SproxyFrame.Write(stream, item, (string)ip);
            }
            SproxyFrame.Write(stream, end);
        }

        private void Ping(Session session)
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(TimeSpan.FromSeconds((int)data["ping_seconds"]));
                    SproxyFrame.Write(session.Client.GetStream(), SproxyCmd.CLIENT_CMD_SOCKET_PING);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Fields: ConnId ("HOSTKEY@userid", with the premium suffix for a single premium
        /// session), tunnel IP, server, product type, dynamic product key.
        /// </summary>
        private SproxyCmd VpnLogin(string[] f, out Session session)
        {
            string userid = f[0].Substring(f[0].IndexOf('@') + 1);
            string suffix = (string)data["product_info"]["PREMIUM"]["suffix"];
            if (f[3] == "premium" && userid.EndsWith(suffix))
            {
                userid = userid.Substring(0, userid.Length - suffix.Length);
            }
            session = new Session { Kind = "vpn", UserId = userid, Username = f[0], TunnelIp = f[1], ServerIp = f[2], ProductIp = (string)Product(userid, f[3], f[4])?["ip"] };
            return SproxyCmd.CLIENT_CMD_LOGIN_OK;
        }

        private SproxyCmd ProxyLogin(string userid, out Session session)
        {
            session = null;
            if (!HasProxy(userid))
            {
                return SproxyCmd.CLIENT_CMD_LOGIN_FAIL;
            }
            lock (sessions)
            {
                if (sessions.Any(s => s.Kind == "proxy" && s.UserId == userid))
                {
                    return SproxyCmd.CLIENT_CMD_ALEADY_LOGGEDIN;
                }
            }
            session = new Session { Kind = "proxy", UserId = userid, Username = userid };
            return SproxyCmd.CLIENT_CMD_LOGIN_OK;
        }
    }
}
