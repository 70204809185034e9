using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Views.Drawers;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    /// <summary>
    /// Represents a user control that allows users to configure the unlock settings for the GateKeeper client application.
    /// Inherits from the <see cref="UserControl"/> class.
    /// </summary>
    public partial class UnlockSettingsCardUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="UnlockSettingsCardUserControl"/> class.
        /// </summary>
        public UnlockSettingsCardUserControl()
        {
            // Only builds the XAML tree.
            InitializeComponent();
        }
    }

}
