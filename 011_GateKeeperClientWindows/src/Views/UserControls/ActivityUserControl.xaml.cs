/*
 * Code-behind for the activity user control, which only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    /// <summary>
    /// Interaction logic for ActivityUserControl.xaml
    /// </summary>
    public partial class ActivityUserControl : UserControl
    {
        public ActivityUserControl()
        {
            InitializeComponent();
        }
    }
}
