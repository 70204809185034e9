/*
 * Settings card with no code-side logic; the constructor only builds the content declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class UnlockCardUserControl : UserControl
    {
        public UnlockCardUserControl()
        {
            InitializeComponent();
        }
    }
}
