/*
 * Code-behind for a settings card whose constructor's single step loads the layout declared in its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class TokenVisibilityTimeoutCardUserControl : UserControl
    {
        public TokenVisibilityTimeoutCardUserControl()
        {
            InitializeComponent();
        }
    }
}
