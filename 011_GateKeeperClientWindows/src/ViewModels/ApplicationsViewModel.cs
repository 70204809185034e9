/*
 * Keeps a filterable list of the applications published by the DataProvider singleton.
 * Applications holds the full copy and ApplicationsView the bound subset.
 * BuildObservableCollection derives the subset from Applications and Query, and runs both when new
 * data arrives and when the search command executes. Dispose detaches the data handler from the
 * singleton.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GateKeeper.Client.Windows.ViewModels
{
    class ApplicationsViewModel : ViewModelBase, IDisposable
    {
         private List<Applications> _applications;

        private ObservableCollection<Applications> _applicationsView;

        private string _query;

        DataProvider dataProvider = DataProvider.Instance;

        public List<Applications> Applications
        {
            get { return _applications; }
            set
            {
                _applications = value;
                OnPropertyChanged(nameof(Applications));
            }
        }

        public ObservableCollection<Applications> ApplicationsView
        {
            get { return _applicationsView; }
            set
            {
                _applicationsView = value;
                OnPropertyChanged(nameof(ApplicationsView));
            }
        }

        public string Query
        {
            get { return _query; }
            set
            {
                _query = value;
                OnPropertyChanged(nameof(Query));
            }
        }

        public ApplicationsViewModel()
        {
            // ToList takes a separate list, so this property is not the same object as the
            // provider's sequence.
            Applications = dataProvider.Applications == null ? null : dataProvider.Applications.ToList();
            // An empty collection rather than null is bound when no data exists yet.
            ApplicationsView = Applications == null ? new ObservableCollection<Applications>() : new ObservableCollection<Applications>(Applications);
            dataProvider.OnApplicationsDataReceived += DataProvider_OnApplicationsDataReceived;
        }    

      

        private void DataProvider_OnApplicationsDataReceived(object sender, ApplicationsDataReceivedEventArgs e)
        {
            // The view is rebuilt only when the incoming data differs, and the current Query
            // filter is reapplied to it.
            if (!Applications.IsSameAs(e.ApplicationsResult.Data))
            {
                Applications = e.ApplicationsResult.Data;
                BuildObservableCollection();
            }
        }

        public IAsyncRelayCommand SearchCommand
        {
            // Each read of this property creates a new command instance.
            get { return new AsyncRelayCommand(SearchCommandAsync); }
        }

        private async Task SearchCommandAsync()
        {
            BuildObservableCollection();
            await Task.CompletedTask;
        }

        private void BuildObservableCollection()
        {

            if (Applications != null)
            {
                // A null or empty Query shows every application.
                if (string.IsNullOrEmpty(Query))
                {
                    ApplicationsView = new ObservableCollection<Applications>(Applications);
                }
                else
                {
                    // Case-insensitive substring match on Value; for example, the query "note"
                    // matches "Notepad".
                    ApplicationsView = new ObservableCollection<Applications>(Applications.Where(x => x.Value.ToLower().Contains(Query.ToLower())).ToList());
                }
            }
            else
            {
                // A null list yields an empty view so bindings never receive null.
                ApplicationsView = new ObservableCollection<Applications>();
            }
        }

        public void Dispose()
        {
            dataProvider.OnApplicationsDataReceived -= DataProvider_OnApplicationsDataReceived;
        }
    }
}
