/*
 * Settings card with no behavior in code; the constructor only builds the XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class FirmwareUpdateCardUserControl : UserControl
    {
        public FirmwareUpdateCardUserControl()
        {
            InitializeComponent();
        }
    }
}
