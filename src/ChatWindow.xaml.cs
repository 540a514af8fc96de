using Microsoft.Web.WebView2.Core;
using System;
using System.Windows;
using System.Windows.Input;

namespace ZenmeVan
{
    public partial class ChatWindow : Window
    {
        public ChatWindow()
        {
            InitializeComponent();
            WebViewInit();
        }

        private void webView_CoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            try
            {
                webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                webView.CoreWebView2.Settings.UserAgent = "Mozilla/5.0 (iPhone; VelnetoAPP)";
                webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;                
            }
            catch (Exception ex)
            {
                Global.log.Information(ex.ToString());
            }
        }

        private void CoreWebView2_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {

        }
        private async void WebViewInit()
        {
            try
            {
                string url = "";
                if (Global.mainViewModel.IsLoggedIn)
                {
                    string user_id = Global.mainViewModel.userInfo["userid"]?.ToString();
                    url = string.Format("{0}?myip_id={1}", Global.CHAT_ACTION_URL, user_id);
                }
                else
                {
                    url = Global.CHAT_ACTION_URL;
                }

                string userDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ObmeVio";
                var webview2_env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                await webView.EnsureCoreWebView2Async(webview2_env);
                webView.CoreWebView2.Navigate(url);
            }
            catch (Exception ex) {
                Global.log.Information(ex.ToString());
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            DragMove();
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
