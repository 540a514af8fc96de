// Stand-in for MaterialDesignThemes.Wpf's DialogHost (NuGet does not serve the package here):
// only what ObmeVio calls. Show puts the content over the host whose Identifier matches; its
// implicit DataTemplate is found by type in the resources, and CloseDialogCommand ends it.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : Grid
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand();

        private static readonly List<DialogHost> hosts = new List<DialogHost>();

        public object Identifier { get; set; }

        public DialogHost()
        {
            hosts.Add(this);
        }

        /// <summary>
        /// Completes with the parameter of the CloseDialogCommand that closes this dialog.
        /// </summary>
        public static Task<object> Show(object content, object dialogIdentifier)
        {
            DialogHost host = hosts.First(h => Equals(h.Identifier, dialogIdentifier));
            var result = new TaskCompletionSource<object>();
            var overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                Child = new Border
                {
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new ContentControl { Content = content }
                }
            };
            SetRowSpan(overlay, 99);
            SetColumnSpan(overlay, 99);
            overlay.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) =>
            {
                host.Children.Remove(overlay);
                result.TrySetResult(e.Parameter);
            }));
            host.Children.Add(overlay);
            return result.Task;
        }
    }
}
