using GateKeeper.Client.Windows.Extensions;
using GateKeeper.DataService.Windows;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    /// <summary>
    /// This card provides options to get the user's unlock delay settings
    /// </summary>
    public partial class DelayAutoLoginCardUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DelayAutoLoginCardUserControl"/> class.
        /// This card provides options to get the user's unlock delay settings
        /// </summary>
        public DelayAutoLoginCardUserControl()
        {
            // Only builds the XAML tree, which holds the unlock delay combo box.
            InitializeComponent();
        }
    }

}
