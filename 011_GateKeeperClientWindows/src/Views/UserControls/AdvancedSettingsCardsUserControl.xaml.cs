using GateKeeper.Client.Windows.Views.Drawers;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    /// <summary>
    /// Represents a user control for advanced app settings.
    /// The class serves as the visual interface that will be displayed to an admin user where they can configure an
    /// advanced application setting for this app.
    /// </summary>
    public partial class AdvancedSettingsCardsUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AdvancedSettingsCardsUserControl"/> class.
        /// 
        /// Details: Represents a user control for advanced settings of the GateKeeper client application. The control 
        /// displays a list of settings cards: Default Authentication Type, Active Directory (AD) Password Expiry, 
        /// Access Lock Threshold, Lock Retry After, Clear Access Lock on Reboot, Notifications Enabled, Users Register on Device,
        /// Device Registration Required to Authenticate, Credential Registration Required on Device, and RESET DATABASE button.
        /// The control also handles the reset database button click event.
        /// </summary>
        public AdvancedSettingsCardsUserControl()
        {
            // InitializeComponent must run first, since it creates the named controls declared in
            // the XAML; any field reference placed before it would find them null.
            InitializeComponent();
        }

        /// <summary>
        /// Event: on reset database button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResetDatabase_Click(object sender, RoutedEventArgs e)
        {
            // The drawer is constructed and then discarded, so all showing and closing of the
            // reset confirmation happens inside ResetDatabaseDrawer itself.
            new ResetDatabaseDrawer();
        }
    }
}
