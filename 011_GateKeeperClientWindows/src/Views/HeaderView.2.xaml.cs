/*
 * Header bar whose view model gets the language code upper-cased, so "fr" from MainWindow.Loaded
 * becomes "FR". Dispose releases the view model and clears the binding, and its null check makes
 * repeated calls harmless.
 */
using GateKeeper.Client.Windows.ViewModels;
using System.Windows.Input;

namespace GateKeeper.Client.Windows.Views
{
    public partial class HeaderView
    {
        #region Attributes
        private HeaderViewModel _headerViewModel;
        
        #endregion

        #region Constructors
        public HeaderView(string language = "EN")
        {
            InitializeComponent();            
            _headerViewModel = new HeaderViewModel();
            _headerViewModel.Language = language.ToUpper();
            DataContext = _headerViewModel;
        }
        #endregion

        private void ServerStatusTag_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The drawer instance is not kept; the whole effect is whatever the SettingsDrawerView
            // constructor does with 3.
            new SettingsDrawerView(3);
        }
        public void Dispose()
        {
            if (_headerViewModel == null)
            {
                return;
            }
            _headerViewModel.Dispose();
            this._headerViewModel = null;
            this.DataContext = null;
        }
    }
}
