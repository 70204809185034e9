/*
 * Settings card that loads its XAML content and, on a click, constructs a ResetDatabaseDrawer.
 */
using GateKeeper.Client.Windows.Views.Drawers;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls.UserSettingsControls
{
    public partial class ResetToFactoryCardUserControl : UserControl
    {
        public ResetToFactoryCardUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each click constructs a new drawer instance, held in a local variable.
        /// </summary>
        private void ResetDatabase_Click(object sender, RoutedEventArgs e)
        {
            ResetDatabaseDrawer resetDatabaseDrawer = new ResetDatabaseDrawer();
        }
    }
}
