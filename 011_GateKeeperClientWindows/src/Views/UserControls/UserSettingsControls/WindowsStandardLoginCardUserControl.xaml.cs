/*
 * Code-behind for a settings card; the constructor just calls InitializeComponent, which builds
 * the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class WindowsStandardLoginCardUserControl : UserControl
    {
        public WindowsStandardLoginCardUserControl()
        {
            InitializeComponent();
        }
    }
}
