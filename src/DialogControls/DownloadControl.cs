using MaterialDesignThemes.Wpf;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZenmeVan.DialogControls
{
    /// <summary>
    /// Dialog content with a title and a progress bar; the two download dialogs share its
    /// download routine.
    /// </summary>
    public abstract class DownloadControl : UserControl
    {
        private readonly ProgressBar progress = new ProgressBar { Height = 16, Width = 300, Margin = new Thickness(0, 12, 0, 0) };

        protected DownloadControl(string title)
        {
            Content = new StackPanel { Margin = new Thickness(16), Children = { new TextBlock { Text = title }, progress } };
            // Loaded fires once the dialog shows the control, so the work starts only then, and
            // whatever Run answers becomes the dialog's result through Close.
            Loaded += async (s, e) => Close(await Run());
        }

        /// <summary>
        /// Gives the dialog's result.
        /// </summary>
        protected abstract Task<bool> Run();

        protected async Task<bool> Download(string url, string filePath)
        {
            try
            {
                using (var client = new WebClient())
                {
                    // WebClient raises this through the context that was current when the download
                    // began, here the UI thread's, so the bar can be set directly.
                    client.DownloadProgressChanged += (s, e) => progress.Value = e.ProgressPercentage;
                    await client.DownloadFileTaskAsync(url, filePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad url or an unwritable path, is only logged, and the
                // caller sees false.
                Global.log.Information(ex.ToString());
                return false;
            }
        }

        private void Close(bool result)
        {
            DialogHost.CloseDialogCommand.Execute(result, this);
        }
    }

    /// <summary>
    /// Downloads the WebView2 runtime's bootstrapper, installs it silently and answers whether
    /// the runtime is then installed.
    /// </summary>
    public class WebViewDownloadControl : DownloadControl
    {
        public static string WEBVIEW_DOWNLOAD_URL = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private readonly string filePath;

        public WebViewDownloadControl(string title, string filePath) : base(title)
        {
            this.filePath = filePath;
        }

        protected override async Task<bool> Run()
        {
            if (!await Download(WEBVIEW_DOWNLOAD_URL, filePath))
            {
                return false;
            }

            // The installer is awaited on a pool thread so that WaitForExit does not block the UI
            // thread while it runs.
            await Task.Run(() =>
            {
                using (Process setup = Process.Start(filePath, "/silent /install"))
                {
                    setup.WaitForExit();
                }
            });
            // The answer rests on the runtime check, not on the installer's exit code.
            return Global.CheckInstallWebview2Runtime();
        }
    }

    /// <summary>
    /// Downloads the new installer, starts it with the program's arguments and shuts the program
    /// down.
    /// </summary>
    public class UpdateDownloadControl : DownloadControl
    {
        private readonly string downloadUrl;
        private readonly string args;

        public UpdateDownloadControl(string title, string downloadUrl, string args) : base(title)
        {
            this.downloadUrl = downloadUrl;
            this.args = args;
        }

        protected override async Task<bool> Run()
        {
            // The file takes the last segment of the url path as its name in the temp folder, for
            // example .../files/Setup.exe becomes %TEMP%\Setup.exe. LocalPath leaves out any query
            // string.
            string filePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(downloadUrl).LocalPath));
            if (!await Download(downloadUrl, filePath))
            {
                return false;
            }

            // The installer is not waited for. The program shuts down at once, and the true
            // returned still closes the dialog.
            Process.Start(filePath, args);
            Application.Current.Shutdown();
            return true;
        }
    }
}
