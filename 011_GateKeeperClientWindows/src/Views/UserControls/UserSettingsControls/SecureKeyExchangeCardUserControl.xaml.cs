/*
 * Settings card that loads its XAML content and, on a click, constructs a SecureKeyExchangeDrawer.
 */
using GateKeeper.Client.Windows.Views.Drawers;
using GateKeeper.DataService.Windows;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class SecureKeyExchangeCardUserControl : UserControl
    {
        public SecureKeyExchangeCardUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click constructs a new drawer instance, held in a local variable.
        /// </summary>
        private void SecureKeyExchange_Click(object sender, RoutedEventArgs e)
        {
            SecureKeyExchangeDrawer secureKeyExchange = new SecureKeyExchangeDrawer();
        }
    }
}
