/*
 * Settings card with no logic in code; the constructor just builds the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class OffHoursUnlockCardUserControl : UserControl
    {
        public OffHoursUnlockCardUserControl()
        {
            InitializeComponent();
        }
    }
}
