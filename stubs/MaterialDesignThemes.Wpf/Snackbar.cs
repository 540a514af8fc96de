// Stand-in for MaterialDesignThemes.Wpf's Snackbar and its message queue (NuGet does not serve
// the package here): only what ObmeVio calls. Queued texts are shown one after another, each for
// its duration.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public class Snackbar : Border
    {
        public SnackbarMessageQueue MessageQueue { get; set; }

        public Snackbar()
        {
            Background = Brushes.DimGray;
            Padding = new Thickness(12, 8, 12, 8);
            Visibility = Visibility.Collapsed;
            Child = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
            MessageQueue = new SnackbarMessageQueue(this);
        }
    }

    public class SnackbarMessageQueue
    {
        private readonly Snackbar snackbar;
        private readonly Queue<Tuple<object, TimeSpan>> messages = new Queue<Tuple<object, TimeSpan>>();
        private readonly DispatcherTimer timer = new DispatcherTimer();

        public SnackbarMessageQueue(Snackbar snackbar)
        {
            this.snackbar = snackbar;
            timer.Tick += (s, e) => ShowNext();
        }

        /// <summary>
        /// The action, promote and duplicate arguments are accepted as the callers pass them;
        /// every message is queued.
        /// </summary>
        public void Enqueue(object content, object actionContent, Action<object> actionHandler, object actionArgument, bool promote, bool neverConsiderToBeDuplicate, TimeSpan? durationOverride = null)
        {
            messages.Enqueue(Tuple.Create(content, durationOverride ?? TimeSpan.FromSeconds(3)));
            if (!timer.IsEnabled)
            {
                ShowNext();
            }
        }

        private void ShowNext()
        {
            timer.Stop();
            if (messages.Count == 0)
            {
                snackbar.Visibility = Visibility.Collapsed;
                return;
            }

            Tuple<object, TimeSpan> message = messages.Dequeue();
            ((TextBlock)snackbar.Child).Text = message.Item1?.ToString();
            snackbar.Visibility = Visibility.Visible;
            timer.Interval = message.Item2;
            timer.Start();
        }
    }
}
