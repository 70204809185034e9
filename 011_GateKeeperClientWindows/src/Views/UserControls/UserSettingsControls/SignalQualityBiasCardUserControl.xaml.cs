/*
 * Code-behind for a settings card; the constructor only builds the content declared in XAML, with
 * no further logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class SignalQualityBiasCardUserControl : UserControl
    {
        public SignalQualityBiasCardUserControl()
        {
            InitializeComponent();
        }
    }
}
