using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZenmeVan.ViewModel
{
    /// <summary>
    /// Login and the purchased products, one ProductItem a product.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        private bool _IsLoggedIn;
        public bool IsLoggedIn { get { return _IsLoggedIn; } set { SetProperty(ref _IsLoggedIn, value); } }

        private bool _IsVPNConnected;
        public bool IsVPNConnected { get { return _IsVPNConnected; } set { SetProperty(ref _IsVPNConnected, value); } }

        public JObject userInfo { get; set; }

        public string UserId { get; set; }
        public string Password { get; set; }

        private string _LoginMessage;
        public string LoginMessage { get { return _LoginMessage; } set { SetProperty(ref _LoginMessage, value); } }

        private ObservableCollection<ProductItem> _Products = new ObservableCollection<ProductItem>();
        public ObservableCollection<ProductItem> Products { get { return _Products; } set { SetProperty(ref _Products, value); } }

        public ICommand LoginCommand { get; }
        public ICommand RefreshCommand { get; }

        public MainViewModel()
        {
            LoginCommand = new DelegateCommand(async () => await Login());
            RefreshCommand = new DelegateCommand(async () => await Refresh());
        }

        public async Task Login()
        {
            // A null user id or password is sent as an empty string, and the password goes out
            // only as its SHA-256 hash.
            JObject result = await Global.restApi.Login(UserId ?? "", Global.SHA256Hash(Password ?? ""));
            // A null result means no reply, so the fixed text is shown. Any reply whose result is
            // not "OK" fails, showing the server's message when it has one.
            if (result == null || result["result"]?.ToString() != "OK")
            {
                LoginMessage = result?["message"]?.ToString() ?? "서버에 연결하지 못했습니다.";
                IsLoggedIn = false;
                return;
            }

            // An OK reply must carry userinfo as an object and both tokens. The tokens are saved
            // to the config before IsLoggedIn turns true.
            userInfo = (JObject)result["userinfo"];
            Global.CONFIG["Entry"]["AccessToken"] = result["access_token"].ToString();
            Global.CONFIG["Entry"]["RefreshToken"] = result["refresh_token"].ToString();
            Global.SaveConfig();
            LoginMessage = "";
            IsLoggedIn = true;
            // The product list is loaded only after a successful login.
            await Refresh();
        }

        /// <summary>
        /// Reloads the product list, the product info and the server lists.
        /// </summary>
        public async Task Refresh()
        {
            JObject list = await Global.restApi.getProductList();
            // With no reply, the globals and Products keep their previous values.
            if (list == null)
            {
                return;
            }

            // The globals are replaced before the products are built, because the server lists
            // below are read from them.
            Global.PRODUCT_INFO = (JObject)list["product_info"];
            Global.STATIC_SERVER_LIST = (JArray)list["static_server_list"];
            Global.PREMIUM_SERVER_LIST = (JArray)list["premium_server_list"];

            JArray products = (JArray)list["products"];
            // Only proxy products with a non-empty dynamic key are offered as dynamic products, as
            // key-to-name pairs; for example, two such products give two pairs.
            var dynamicProducts = products
                .Where(p => p["product_type"].ToString() == "proxy" && p["dynamic_product_key"].ToString().Length > 0)
                .Select(p => new KeyValuePair<string, string>(p["dynamic_product_key"].ToString(), p["product_name"].ToString()))
                .ToList();
            // The first choice is always "자동", ahead of the server names. Concat is lazy, so each
            // product enumerates it afresh into its own collection.
            var staticServers = new[] { "자동" }.Concat(Global.STATIC_SERVER_LIST.Select(s => s.ToString()));
            var premiumServers = new[] { "자동" }.Concat(Global.PREMIUM_SERVER_LIST.Select(s => s.ToString()));

            // A product missing any of these fields throws here. Assigning a new collection always
            // raises the change notification.
            Products = new ObservableCollection<ProductItem>(products.Select(p => new ProductItem
            {
                ProductName = p["product_name"].ToString(),
                ProductType = p["product_type"].ToString(),
                Userid = p["userid"].ToString(),
                IsFree = p["is_free"].ToString(),
                Ip = p["ip"].ToString(),
                ProxyInfo = p["proxy_info"].ToString(),
                DynamicProductKey = p["dynamic_product_key"].ToString(),
                BeginDate = p["begin_date"].ToString(),
                EndDate = p["end_date"].ToString(),
                Diff = (int)p["diff"],
                StaticServerList = new ObservableCollection<string>(staticServers),
                PremiumServerList = new ObservableCollection<string>(premiumServers),
                ProxyDynamicProduct = new ObservableCollection<KeyValuePair<string, string>>(dynamicProducts)
            }));
        }
    }
}
