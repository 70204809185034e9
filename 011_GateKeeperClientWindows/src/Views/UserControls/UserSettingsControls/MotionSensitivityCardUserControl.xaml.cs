/*
 * Settings card code-behind; the constructor's single step is InitializeComponent, which builds
 * the layout declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class MotionSensitivityCardUserControl : UserControl
    {
        public MotionSensitivityCardUserControl()
        {
            InitializeComponent();
        }
    }
}
