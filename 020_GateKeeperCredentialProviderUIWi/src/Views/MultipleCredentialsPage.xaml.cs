/*
 * Code-behind that puts keyboard focus on the credential selector when the page appears. The
 * page's Loaded handler moves focus to its first tab stop. CredentialSelector_Loaded then queues a
 * Focus call on the ComboBox sender at Input priority, so it runs after the current loading work.
 */
using GateKeeper.DataService.Windows;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GateKeeper.CredentialProviderUI.Windows.CustomControls;

namespace GateKeeper.CredentialProviderUI.Windows.Views
{
    /// <summary>
    /// Interaction logic for MultipleCredentialsPage.xaml
    /// </summary>
    public partial class MultipleCredentialsPage : CustomUserControl
    {
        public MultipleCredentialsPage()
        {
            InitializeComponent();
            Loaded += MultipleCredentialsPage_Loaded;

        }
        private void MultipleCredentialsPage_Loaded(object sender, RoutedEventArgs e)
        {
            MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        private void CredentialSelector_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox comboBox)
            {
                Dispatcher.BeginInvoke(new Action(() => comboBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            }
        }
    }
}
