/*
 * Settings card with no logic of its own; the constructor's only step loads the layout declared in
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class RequireWindowsPasswordCardUserControl : UserControl
    {
        public RequireWindowsPasswordCardUserControl()
        {
            InitializeComponent();
        }
    }
}
