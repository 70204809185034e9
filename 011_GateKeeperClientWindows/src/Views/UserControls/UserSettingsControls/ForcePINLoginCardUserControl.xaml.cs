/*
 * Code-behind for a settings card; the constructor just calls InitializeComponent to load the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class ForcePINLoginCardUserControl : UserControl
    {
        public ForcePINLoginCardUserControl()
        {
            InitializeComponent();
        }
    }
}
