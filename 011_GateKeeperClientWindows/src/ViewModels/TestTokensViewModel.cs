/*
 * Holds the list of nearby device records exposed as TokensView; the constructor does nothing, so
 * TokensView stays null until it is assigned.
 */
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using System.Collections.ObjectModel;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class TestTokensViewModel : ViewModelBase
    {
        private ObservableCollection<NearbyDeviceInfoDto> _tokensView;

        public ObservableCollection<NearbyDeviceInfoDto> TokensView
        {
            get { return _tokensView; }
            set
            {
                _tokensView = value;
                OnPropertyChanged(nameof(TokensView));
            }
        }
        public TestTokensViewModel()
        {
            
        }
    }
}
