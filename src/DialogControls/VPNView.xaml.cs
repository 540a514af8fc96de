using System.Windows;
using System.Windows.Controls;

namespace ZenmeVan.DialogControls
{
    /// <summary>
    /// The session view of Global.vpn, for single and multi IP alike; it carries its own
    /// DataContext, since ProductItem moves it into MainWindow's Content_View.
    /// </summary>
    public partial class VPNView : UserControl
    {
        public VPNView()
        {
            InitializeComponent();
            DataContext = Global.vpn;
        }

        private async void DisconnectBtn_Click(object sender, RoutedEventArgs e)
        {
            await Global.vpn.DisConn();
            MainWindow._MainWindow.Content_View.Visibility = Visibility.Collapsed;
            await Global.mainViewModel.Refresh();
        }
    }

    public class SingleVPNControl : ContentControl
    {
        public SingleVPNControl()
        {
            Content = new VPNView();
        }
    }

    public class MultiVPNControl : ContentControl
    {
        public MultiVPNControl()
        {
            Content = new VPNView();
        }
    }
}
