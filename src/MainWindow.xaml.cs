using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenmeVan.DialogControls;
using ZenmeVan.ViewModel;

namespace ZenmeVan
{
    public partial class MainWindow : Window
    {
        public static MainWindow _MainWindow;
        public static Dispatcher _Dispatcher;
        public static SingleVPNControl singleVpnControl;
        public static MultiVPNControl multiVpnControl;
        public static ProxyControl proxyControl;

        public MainWindow()
        {
            InitializeComponent();
            // These statics are how other classes, such as VPN and ProxyControl, reach the window
            // and its dispatcher.
            _MainWindow = this;
            _Dispatcher = Dispatcher;

            // LogInit comes first, since Global.log is used further down.
            Global.LogInit();
            // If the config file is missing, its folder is created and defaults are written;
            // otherwise the file is read.
            if (!File.Exists(Global.INIFILE))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Global.INIFILE));
                Global.WriteDefaultConfig();
            }
            else
            {
                Global.ReadConfig();
            }
            Global.appGuid = Global.getGuid();
            Global.CertInstall();
            if (!Global.TapInstall())
            {
                Global.log.Information("TAP 드라이버를 설치하지 못했습니다.");
            }

            // The view model is built only after the config is loaded and the installs have been
            // tried.
            Global.mainViewModel = new MainViewModel();
            DataContext = Global.mainViewModel;
            // The update check waits until the window has loaded.
            Loaded += async (s, e) => await Global.ChkProgramUpdate();
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            Global.mainViewModel.Password = ((PasswordBox)sender).Password;
        }

        private async void ChatBtn_Click(object sender, RoutedEventArgs e)
        {
            // The download is offered only when the runtime check fails, and the chat window opens
            // if either step succeeds.
            if (Global.CheckInstallWebview2Runtime() || await Global.ChkWebViewRuntimeDownload(Global.WEBVIEW_INSTALL_FILE))
            {
                new ChatWindow().Show();
            }
        }
    }
}
