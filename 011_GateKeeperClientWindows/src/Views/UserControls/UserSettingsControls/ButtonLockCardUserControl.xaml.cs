using GateKeeper.Client.Windows.Extensions;
using GateKeeper.DataService.Windows;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    /// <summary>
    /// This card provides options to get the user's selected button lock method
    /// </summary>
    public partial class ButtonLockCardUserControl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ButtonLockCardUserControl"/> class.
        /// 
        /// This card provides options to get the user's selected button lock method
        /// </summary>
        public ButtonLockCardUserControl()
        {
            // Only builds the XAML tree, which holds the button lock method combo box.
            InitializeComponent();
        }
    }

}
