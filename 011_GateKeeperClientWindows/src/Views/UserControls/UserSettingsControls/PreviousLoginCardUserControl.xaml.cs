/*
 * Settings card without code-side behavior; the constructor only loads the content that the XAML
 * defines.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class PreviousLoginCardUserControl : UserControl
    {
        public PreviousLoginCardUserControl()
        {
            InitializeComponent();
        }
    }
}
