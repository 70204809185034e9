/*
 * Code-behind for a settings card whose constructor only loads the XAML-defined content, with
 * nothing else.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class NotificationsCardUserControl : UserControl
    {
        public NotificationsCardUserControl()
        {
            InitializeComponent();
        }
    }
}
