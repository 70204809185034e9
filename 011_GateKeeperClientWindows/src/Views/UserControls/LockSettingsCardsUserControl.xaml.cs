using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Views.Drawers;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    /// <summary>
    /// Represents a user control for lock application settings.
    /// The class serves as the visual interface that will be displayed to an admin user where they can configure 
    /// the application/device lock setting for this app.
    /// </summary>
    public partial class LockSettingsCardsUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LockSettingsCardsUserControl"/> class.
        /// 
        /// Represents a user control for lock settings of the GateKeeper client application.
        /// </summary>
        public LockSettingsCardsUserControl()
        {
            // Only builds the XAML tree; this file adds no behaviour to it.
            InitializeComponent();
        }
    }

}
