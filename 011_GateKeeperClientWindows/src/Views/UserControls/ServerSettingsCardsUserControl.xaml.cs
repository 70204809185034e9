using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    /// <summary>
    /// Represents a user control for server settings - meant to be configured by a user. 
    /// </summary>
    public partial class ServerSettingsCardsUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSettingsCardsUserControl"/> class.
        /// 
        /// Represents a user control for server settings of the GateKeeper client application. 
        /// The control displays a list of server settings cards: change server, 
        /// IP Address and Port Number.
        /// </summary>
        public ServerSettingsCardsUserControl()
        {
            // Only builds the XAML tree with the change-server toggle and the address and port
            // boxes.
            InitializeComponent();
        }
    }

}
