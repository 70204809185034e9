/*
 * Settings card code-behind whose only work is loading its XAML-defined layout through
 * InitializeComponent in the constructor.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class DisconnectRemoteSessionCardUserControl : UserControl
    {
        public DisconnectRemoteSessionCardUserControl()
        {
            InitializeComponent();
        }
    }
}
