/*
 * Code-behind that focuses the email text box when the page appears. On load, focus moves to the
 * page's first tab stop. Email_Loaded then queues a plain Focus call on the TextBox sender at
 * Input priority, so it runs after the current loading work.
 */
using GateKeeper.CredentialProviderUI.Windows.CustomControls;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GateKeeper.CredentialProviderUI.Windows.Views
{
    public partial class EmailPage : CustomUserControl
    {
        public EmailPage()
        {
            InitializeComponent();
            Loaded += EmailPage_Loaded;
        }
        private void EmailPage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }
        private void Email_Loaded(object sender, RoutedEventArgs args)
        {
            if (sender is TextBox textBox)
            {
                Dispatcher.BeginInvoke(new Action(() => textBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
