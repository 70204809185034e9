/*
 * Builds the header area around a HeaderViewModel that receives the language code upper-cased, so
 * "fr" and "FR" both arrive as "FR". Dispose releases the view model and clears the DataContext so
 * bindings detach. It returns at once when already disposed, so repeated calls from MainWindow's
 * minimize path do nothing.
 */
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using HandyControl.Themes;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using HandyControl.Tools;
using Settings = GateKeeper.Client.Windows.Properties.Settings;

namespace GateKeeper.Client.Windows.Views
{
    /// <summary>
    /// Interaction logic for HeaderView.xaml
    /// </summary>
    public partial class HeaderView : System.Windows.Controls.UserControl
    {
        HeaderViewModel _headerViewModel = null;
        public HeaderView(string language = "EN")
        {
            InitializeComponent();
            _headerViewModel = new HeaderViewModel();
            _headerViewModel.Language = language.ToUpper();
            this.DataContext = _headerViewModel;
        }

        private void ServerStatusTag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            SettingsDrawerView settings = new SettingsDrawerView(3);
        }

        public void Dispose()
        {
            if (_headerViewModel == null) return;
            _headerViewModel.Dispose();
            _headerViewModel = null;
            this.DataContext = null; 
        }
    }
}
