/*
 * Represents one purchased product in the UI and starts either a VPN or a proxy connection for it
 * through two lazily created commands. Each command handler first asks Global.restApi.AvailableChk
 * whether the product can be used, then branches on the returned "result" string. Refusal codes
 * end in DialogHost dialogs shown through the main window's dispatcher. On success, the VPN path
 * fetches a password, builds Global.vpn from the configured method, puts a single or multi VPN
 * view in Content_View, saves the choice to Global.CONFIG["Entry"] and connects. The proxy path
 * builds Global.sproxy, shows the proxy view, then checks whether the dynamic IP ranges changed.
 */
using ZenmeVan.DialogControls;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using ZenmeVan.VPNTool;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZenmeVan.ViewModel
{
    /// <summary>
    /// Only the backing-field properties go through SetProperty; the plain auto-properties have no
    /// setter logic here, so this class announces no changes to them.
    /// </summary>
    public class ProductItem : ViewModelBase
    {
        // 고정상품
        public string ProductName { get; set; }
        /// <summary>
        /// Compared with "premium", "dynamic" and "dynamic_premium" to choose the availability
        /// flag, the login suffix and the VPN view; any other value takes the single or multi view
        /// from the IsMulti option.
        /// </summary>
        public string ProductType { get; set; }
        public string Userid { get; set; }
        public string IsFree { get; set; }
        public string Ip { get; set; }
        public string ProxyInfo { get; set; }
        /// <summary>
        /// Passed unchanged to AvailableChk, saved as LastDynamicProductKey and handed to vpn.init.
        /// </summary>
        public string DynamicProductKey { get; set; }
        public string BeginDate { get; set; }
        /// <summary>
        /// Kept as a string and only forwarded: it is saved as LastEndDate and passed to vpn.init.
        /// </summary>
        public string EndDate { get; set; }

        public int Diff{ get; set; }


        private bool _Connected = false;
        /// <summary>
        /// Set to true by the VPN handler when the server reports that the IP is already in use.
        /// </summary>
        public bool Connected
        {
            get { return _Connected; }
            set
            {

                SetProperty(ref _Connected, value);
            }

        }
        private ObservableCollection<string> _StaticServerList;
        public ObservableCollection<string> StaticServerList
        {
            get { return _StaticServerList; }
            set
            {

                SetProperty(ref _StaticServerList, value);
            }

        }

        private ObservableCollection<string> _PremiumServerList;
        public ObservableCollection<string> PremiumServerList
        {
            get { return _PremiumServerList; }
            set
            {

                SetProperty(ref _PremiumServerList, value);
            }
        }

        
        /// <summary>
        /// Each pair is a key and a display name; ProxyConnectProcess reads Key as the dynamic
        /// product and Value as its name when a pair arrives as the command parameter.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, string>> _ProxyDynamicProduct;

        public ObservableCollection<KeyValuePair<string, string>> ProxyDynamicProduct
        {
            get { return _ProxyDynamicProduct; }
            set
            {
                
                SetProperty(ref _ProxyDynamicProduct, value);
            }
        }

        private ICommand _VPNConnectBtn;

        /// <summary>
        /// Created on first read and then cached; the x =&gt; true predicate keeps the command
        /// enabled whatever the product's state.
        /// </summary>
        public ICommand VPNConnectBtn
        {
            get
            {
                return _VPNConnectBtn
                    ?? (_VPNConnectBtn = new RelayCommand<object>(VPNConnectProcess, x => true));
            }
        }


        /// <summary>
        /// The parameter is the chosen server address. The method returns early on refusal codes,
        /// and only reaches password, view and connection setup on OK or an unrecognized code.
        /// </summary>
        private async void VPNConnectProcess(object obj)
        {

            
            // A non-string parameter gives null, which is then treated like the automatic choice
            // below.
            string server_ip = obj as string;

            // Example: HostKey "h" and Userid "u" give "h@u".
            string conn_user_id = $"{Global.HostKey}@{Userid}";

            // IsMulti controls both the premium suffix and, for non-dynamic products, whether the
            // multi or single view is created.
            bool is_multi = Global.CONFIG["Option"]["IsMulti"].ToBool();
            // Single-connection premium appends the PREMIUM suffix: "h@u" with suffix "_p" becomes
            // "h@u_p". A null suffix token appends nothing, because the null-conditional gives
            // null and interpolation prints it as empty.
            if (ProductType == "premium" && !is_multi)
            {
                conn_user_id = $"{conn_user_id}{Global.PRODUCT_INFO["PREMIUM"]["suffix"]?.ToString()}";
            }
           
            JObject available;

            // Only multi-connection premium passes true as the last AvailableChk argument; every
            // other product passes false.
            if (ProductType == "premium" && is_multi)
            {
                available = await Global.restApi.AvailableChk(Userid, ProductType, DynamicProductKey, true);
            }
            else
            {
                available = await Global.restApi.AvailableChk(Userid, ProductType, DynamicProductKey, false);
            }


            // A null response ends the attempt silently, with no dialog and no state change.
            if (available == null) { return; }

            

            // Every non-OK result, including the codes handled below, is sent to sendErrorLog with
            // "0" before any branching.
            if (available["result"].ToString() != "OK")
            {
                Global.restApi.sendErrorLog("0", available["result"].ToString());
            }

            
            if (available["result"].ToString() == "OK")
            {
                JToken jtoken;
                // The server's suggested "goodserver" is used only when no server or the "자동"
                // entry was chosen; an empty or absent value leaves server_ip unchanged, which may
                // be null.
                if (server_ip == null || server_ip == "자동")
                {
                    string gServer = available.TryGetValue("goodserver", out jtoken) ? jtoken.ToString() : "";

                    if (gServer.Length > 0)
                    {
                        server_ip = gServer;
                    }
                }


                

            }
            else
            {
                // Asks for confirmation; a process is started for pay_url only if the dialog
                // returned true and the server sent a nonempty URL.
                if (available["result"].ToString() == "NO_IP")
                {
                    JToken jtoken;
                    string pay_url = available.TryGetValue("pay_url", out jtoken) ? jtoken.ToString() : "";

                    // Invoke returns once the async lambda reaches its first await, so the return
                    // below runs without waiting for the user's answer.
                    MainWindow._MainWindow.Dispatcher.Invoke(async () =>
                    {
                        object result = await DialogHost.Show(new ConfirmMessage("서비스 사용기간이 만료되었습니다. 연장 하시겠습니까?", "알림"), "MainWindow");
                        bool IsConfirmed = false;
                        if (result is bool) { IsConfirmed = (bool)result; }

                        if (IsConfirmed && pay_url.Length > 0) 
                        {
                            ProcessStartInfo pi = new ProcessStartInfo(pay_url);
                            Process.Start(pi);
                        }
                    });
                    return;
                }

                // The four values identify the existing session for KillLoggedin. Without a
                // radacctid no dialog is shown and the attempt simply ends.
                if (available["result"].ToString() == "ALEADY_LOGGED_IN")
                {
                    string kill_radacctid = "";
                    string kill_server_ip = "";
                    string kill_username = "";
                    string kill_tunnel_ip = "";

                    JToken jtoken;
                    kill_radacctid = available.TryGetValue("radacctid", out jtoken) ? jtoken.ToString() : "";
                    kill_server_ip = available.TryGetValue("server_ip", out jtoken) ? jtoken.ToString() : "";
                    kill_tunnel_ip = available.TryGetValue("tunnel_ip", out jtoken) ? jtoken.ToString() : "";
                    kill_username = available.TryGetValue("username", out jtoken) ? jtoken.ToString() : "";

                    if (kill_radacctid.Length > 0)
                    {
                        MainWindow._MainWindow.Dispatcher.Invoke(async () =>
                        {

                            object result = await DialogHost.Show(new ConfirmMessage("이미 연결되어 있거나 기존 연결이 종료되지 않았습니다. 강제종료 하시겠습니까?", "알림"), "MainWindow");
                            bool IsConfirmed = false;
                            if (result is bool) { IsConfirmed = (bool)result; }

                            if (IsConfirmed)
                            {

                                // After a successful kill request the user is told to refresh; the
                                // connection is not retried here.
                                if (await Global.restApi.KillLoggedin(kill_radacctid, kill_server_ip, kill_username, kill_tunnel_ip))
                                {
                                    await DialogHost.Show(new AlertMessage("강제종료를 요청하였습니다. 새로고침을 눌러서 상태를 확인하세요.", "알림"), "MainWindow");
                                }
                            }


                        });


                    }

                    return;

                }


                // Marks this product as connected in the UI before the alert; nothing here opens a
                // connection.
                if (available["result"].ToString() == "ALEADY_USE_IP")
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(async () =>
                    {
                        this.Connected = true;
                        await DialogHost.Show(new AlertMessage("현재 사용중인 아이피 입니다.", "알림"), "MainWindow");
                        

                    });
                    return;

                }


                // FAIL only shows an alert, since the code was already logged above.
                if (available["result"].ToString() == "FAIL")
                {

                    MainWindow._MainWindow.Dispatcher.Invoke(async () =>
                    {
                        await DialogHost.Show(new AlertMessage("VPN 접속을 준비하는데 오류가 있습니다.", "알림"), "MainWindow");
                        


                    });
                    return;
                }
                

            }

            // Unknown result codes fall through here and continue with connection setup.
            // Password comes from the server on each attempt; null or empty shows a retry alert
            // instead of connecting.
            string password = await Global.restApi.getPassword();

            if (password != null && password.Length > 0)
            {
                if (Global.vpn != null)
                {
                    Global.vpn = null;
                }

                // An empty VPN option falls back to PPTP.
                string VPNMethod = Global.CONFIG["Option"]["VPN"].ToString();
                if (VPNMethod == null || VPNMethod.Length == 0)
                {
                    VPNMethod = "PPTP";
                }
                

                // PPTP, L2TP/IPSec and IKEv2 all use RasVpn, and OpenVPN uses Ovpn.
                switch (VPNMethod)
                {
                    case "PPTP":
                    case "L2TP/IPSec":
                    case "IKEv2":
                        Global.vpn = new RasVpn();

                        break;

                    case "OpenVPN":
                        Global.vpn = new Ovpn();
                        break;

                }


                // Dynamic products always get the multi view; other products get it only when
                // IsMulti is set, and otherwise the single view. Each time, a new control replaces
                // the stored static reference and its Content becomes Content_View's content.
                if (ProductType == "dynamic" || ProductType == "dynamic_premium")
                {
                    MainWindow._MainWindow.Dispatcher.Invoke(() =>
                    {
                        if (MainWindow.multiVpnControl != null)
                        {
                            MainWindow.multiVpnControl = null;
                        }

                        MainWindow.multiVpnControl = new MultiVPNControl();

                        MainWindow._MainWindow.Content_View.Content = MainWindow.multiVpnControl.Content;
                        MainWindow._MainWindow.Content_View.Visibility = System.Windows.Visibility.Visible;


                    });

                }
                else
                {

                    if (is_multi)
                    {
                        MainWindow._MainWindow.Dispatcher.Invoke(() =>
                        {
                            if (MainWindow.multiVpnControl != null)
                            {
                                MainWindow.multiVpnControl = null;
                            }

                            MainWindow.multiVpnControl = new MultiVPNControl();

                            MainWindow._MainWindow.Content_View.Content = MainWindow.multiVpnControl.Content;
                            MainWindow._MainWindow.Content_View.Visibility = System.Windows.Visibility.Visible;


                        });
                    }
                    else
                    {

                        MainWindow._MainWindow.Dispatcher.Invoke(() =>
                        {
                            if (MainWindow.singleVpnControl != null)
                            {
                                MainWindow.singleVpnControl = null;
                            }

                            MainWindow.singleVpnControl = new SingleVPNControl();

                            MainWindow._MainWindow.Content_View.Content = MainWindow.singleVpnControl.Content;
                            MainWindow._MainWindow.Content_View.Visibility = System.Windows.Visibility.Visible;


                        });

                    }
                }

                // The user id, server and product are saved before Conn runs, so the config keeps
                // them even if the connection later fails.
                Global.CONFIG["Entry"]["LastConnectUserID"] = conn_user_id;
                Global.CONFIG["Entry"]["LastServer"] = server_ip;
                Global.CONFIG["Entry"]["LastProductName"] = ProductName;
                Global.CONFIG["Entry"]["LastProductType"] = ProductType;
                Global.CONFIG["Entry"]["LastDynamicProductKey"] = DynamicProductKey;
                Global.CONFIG["Entry"]["LastEndDate"] = EndDate;
                Global.SaveConfig();

                // is_multi is passed as 1 or 0; init receives everything gathered above, and Conn
                // is called after it.
                Global.vpn.init(VPNMethod, conn_user_id, password, server_ip, ProductName, ProductType, DynamicProductKey, is_multi ? 1 : 0, EndDate);
                Global.vpn.Conn();

            }
            else
            {

                MainWindow._MainWindow.Dispatcher.Invoke(async () =>
                {
                    await DialogHost.Show(new AlertMessage("서버에서 정보를 받아오지 못했습니다. 다시 시도해 주세요.", "알림"), "MainWindow");
                    

                });
            }
        }


        private ICommand _ProxyConnectBtn;

        public ICommand ProxyConnectBtn
        {
            get
            {
                return _ProxyConnectBtn
                    ?? (_ProxyConnectBtn = new RelayCommand<object>(ProxyConnectProcess, x => true));
            }
        }


        /// <summary>
        /// A KeyValuePair parameter supplies the product key and name; any other parameter leaves
        /// both strings empty, and the proxy is still started with them.
        /// </summary>
        private async void ProxyConnectProcess(object obj)
        {
            string dynamic_product = "";
            string dynamic_product_name = "";

            if(obj is KeyValuePair<string, string>)
            {
               KeyValuePair<string, string> productkeyvalue = (KeyValuePair<string, string>)obj;
                dynamic_product = productkeyvalue.Key;
                dynamic_product_name = productkeyvalue.Value;
            }
            
            

            // Availability is checked for the "proxy" type with an empty product key, whatever
            // this item's ProductType is.
            JObject available = await Global.restApi.AvailableChk(Userid, "proxy", "", false);
            if(available != null && available["result"].ToString() == "OK")
            {
                if(Global.sproxy !=null)
                {
                    Global.sproxy = null;
                }

                // A new SproxyConnect replaces any previous one; Init is called before
                // ProxyProcessStart.
                Global.sproxy = new SproxyConnect();
                Global.sproxy.Init(Userid, dynamic_product, dynamic_product_name);


                Global.sproxy.ProxyProcessStart(); // 이후 UI 컨트롤 잡는 부분 세팅

                // These UI updates are not wrapped in Dispatcher.Invoke, so they rely on the await
                // above resuming on the UI thread, which holds when the command is invoked from
                // the UI.
                if (MainWindow.proxyControl != null)
                {
                    MainWindow.proxyControl = null;
                }

                MainWindow.proxyControl = new ProxyControl();

                MainWindow._MainWindow.Content_View.Content = MainWindow.proxyControl.Content;
                MainWindow._MainWindow.Content_View.Visibility = System.Windows.Visibility.Visible;


                

                // Runs after the proxy view is shown. A null response skips the notice.
                JObject rslt = await Global.restApi.ProxyDynamicUpdateChk(Userid);
                if(rslt != null)
                {
                    JToken jtoken;
                    // A missing "update" reads as 0. Example: update 1200 against a saved 1000
                    // shows the notice, while an equal or smaller value does not.
                    long update = rslt.TryGetValue("update", out jtoken) ? jtoken.ToObject<long>() : 0;
                   
                    long last_download = Global.CONFIG["Entry"]["ProxyDynamicLastDownload"].ToInt();

                    if (update > last_download)
                    {
                        MainWindow._MainWindow.Dispatcher.Invoke(() =>
                        {
                            // A null MessageQueue queues nothing, and any exception is caught so
                            // the notice cannot stop the handler.
                            try {
                                if (MainWindow.proxyControl != null)
                                {
                                    // The notice stays for five seconds.
                                    MainWindow.proxyControl.ProxySnackBar.MessageQueue?
                                    .Enqueue(
                                        "유동 IP 대역대가 갱신되었습니다. IP 저장을 다시 해서 사용해 주세요.",
                                        null, null, null, false, true, TimeSpan.FromSeconds(5));
                                }

                            }
                            catch(Exception) { } 

                            


                        });
                    }
                }


            }
            else if(available != null && available["result"].ToString() == "NO_PROXY_IP")
            {

                // NO_PROXY_IP shows an alert; any other result, or a null response, ends silently.
                MainWindow._MainWindow.Dispatcher.Invoke(async () =>
                {
                    await DialogHost.Show(new AlertMessage("사용 가능한 프록시 상품이 없습니다.", "알림"), "MainWindow");
                    

                });
                
            }
        }
    }
}
