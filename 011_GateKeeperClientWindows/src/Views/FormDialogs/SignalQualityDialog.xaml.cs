/*
 * Dialog owned by the main window and bound to its own new HomeViewModel, with the width and
 * height scaled by the saved display scale.
 */
using GateKeeper.Client.Windows.ViewModels;
using System.Windows;
using GateKeeper.Client.Windows.Properties;

namespace GateKeeper.Client.Windows.Views.FormDialogs
{
    /// <summary>
    /// 設備實時訊號品質彈窗
    /// </summary>
    public partial class SignalQualityDialog : Window
    {
        private HomeViewModel _homeViewModel = new HomeViewModel();

        /// <summary>
        /// 設備實時訊號品質彈窗
        /// </summary>
        public SignalQualityDialog()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
            // Dividing by DisplayScale gives, for example, 300 / 1.5 = 200 units when DisplayScale
            // is 1.5.
            Width = 300 / Settings.Default.DisplayScale;
            Height = 300 / Settings.Default.DisplayScale;
            DataContext = _homeViewModel;
        }
    }
}
