namespace GateKeeper.CredentialProviderUI.Windows.Helpers
{
    public enum ToastType
    {
        Info,
        Success,
        Warning,
        Error
    }

    /// <summary>
    /// A short message that the window shows over the page for Timeout seconds.
    /// </summary>
    public class ToastMessage
    {
        public string Message { get; set; }
        public ToastType Type { get; set; }
        public int Timeout { get; set; } = 5;

        public ToastMessage()
        {
        }

        public ToastMessage(string message, ToastType type, int timeout = 5)
        {
            Message = message;
            Type = type;
            Timeout = timeout;
        }
    }
}
