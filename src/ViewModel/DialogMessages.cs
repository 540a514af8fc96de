/*
 * Plain holders for a dialog's message and title, passed to DialogHost.Show: AlertMessage for
 * notices, ConfirmMessage where a bool answer is read back.
 */
namespace ZenmeVan.ViewModel
{
    public class AlertMessage
    {
        public AlertMessage(string message, string title)
        {
            Message = message;
            Title = title;
        }

        public string Message { get; set; }
        public string Title { get; set; }
    }

    public class ConfirmMessage
    {
        public ConfirmMessage(string message, string title)
        {
            Message = message;
            Title = title;
        }

        public string Message { get; set; }
        public string Title { get; set; }
    }
}
