/*
 * Builds a message control from its XAML; the string overload also writes the message into
 * NotificationText, which exists only after InitializeComponent runs.
 */
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    public partial class CustomMessage : UserControl
    {
        public CustomMessage(object content)
        {
            InitializeComponent();
        }

        public CustomMessage(string message)
        {
            InitializeComponent();
            this.NotificationText.Text = message;
        }

        public CustomMessage()
        {
            InitializeComponent();
        }
    }

}
