/*
 * Settings card with no logic of its own: the constructor just loads the content defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class DelayProximityLockCardUserControl : UserControl
    {
        public DelayProximityLockCardUserControl()
        {
            InitializeComponent();
        }
    }
}
