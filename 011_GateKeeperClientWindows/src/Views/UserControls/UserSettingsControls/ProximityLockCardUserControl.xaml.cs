/*
 * Code-behind for a settings card whose constructor just calls InitializeComponent to build its
 * XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class ProximityLockCardUserControl : UserControl
    {
        public ProximityLockCardUserControl()
        {
            InitializeComponent();
        }
    }
}
