/*
 * Holds a view with no logic beyond loading its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for NoServiceView.xaml
    /// </summary>
    public partial class NoServiceView : UserControl
    {
        public NoServiceView()
        {
            InitializeComponent();
        }
    }
}
