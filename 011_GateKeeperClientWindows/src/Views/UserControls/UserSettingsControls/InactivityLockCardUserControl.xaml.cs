/*
 * Settings card with no code-side logic; its constructor only loads the content declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class InactivityLockCardUserControl : UserControl
    {
        public InactivityLockCardUserControl()
        {
            InitializeComponent();
        }
    }
}
