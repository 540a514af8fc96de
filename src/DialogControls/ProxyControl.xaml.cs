using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZenmeVan.DialogControls
{
    /// <summary>
    /// The view of Global.sproxy; its content carries its own DataContext, since ProductItem
    /// moves it into MainWindow's Content_View.
    /// </summary>
    public partial class ProxyControl : UserControl
    {
        public ProxyControl()
        {
            InitializeComponent();
            ((FrameworkElement)Content).DataContext = Global.sproxy;
        }

        /// <summary>
        /// The time of the save is what ProductItem compares with the dynamic list's update stamp.
        /// </summary>
        private void SaveBtn_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new SaveFileDialog { FileName = "ProxyIpList.txt", Filter = "Text|*.txt" };
            if (dialog.ShowDialog() == true)
            {
                File.WriteAllLines(dialog.FileName, Global.sproxy.StaticIpList.Concat(Global.sproxy.DynamicIpList));
                Global.CONFIG["Entry"]["ProxyDynamicLastDownload"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Global.SaveConfig();
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Global.sproxy.ProxyProcessStop();
            MainWindow._MainWindow.Content_View.Visibility = Visibility.Collapsed;
        }
    }
}
