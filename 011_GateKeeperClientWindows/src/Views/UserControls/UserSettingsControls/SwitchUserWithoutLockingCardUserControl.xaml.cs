/*
 * Settings card with no behavior in code; its constructor just loads the XAML-defined layout
 * through InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class SwitchUserWithoutLockingCardUserControl : UserControl
    {
        public SwitchUserWithoutLockingCardUserControl()
        {
            InitializeComponent();
        }
    }
}
