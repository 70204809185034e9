using GateKeeper.Client.Windows.Extensions;
using GateKeeper.DataService.Windows;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    /// <summary>
    /// This card provides options to open selected applications with the password manager login
    /// </summary>
    public partial class ApplicationPasswordManagerCardUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationPasswordManagerCardUserControl"/> class.
        /// </summary>
        public ApplicationPasswordManagerCardUserControl()
        {
            // Only builds the XAML tree, which holds the launch-method toggle.
            InitializeComponent();
        }
    }
}
