/*
 * Code-behind for a settings card; InitializeComponent in the constructor is its only work,
 * loading the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class OperatingSystemCardUserControl : UserControl
    {
        public OperatingSystemCardUserControl()
        {
            InitializeComponent();
        }
    }
}
