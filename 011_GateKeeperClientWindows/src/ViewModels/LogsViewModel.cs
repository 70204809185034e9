/*
 * Shows the local event log. At construction it requests the past week of events, sorts them
 * newest first and exposes a filtered copy in LocalEventsView. LocalEvents holds the full list,
 * and Query decides which entries are copied into the view; SearchCommand reruns that filter. A
 * session lock event or Dispose empties both collections.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.ViewModels;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using HandyControl.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class LogsViewModel : ViewModelBase, IDisposable
    {
        public List<LocalEvent> LocalEvents
        {
            get => _localEvents;
            set
            {
                _localEvents = value;
                OnPropertyChanged(nameof(LocalEvents));
            }
        }
        public ObservableCollection<LocalEvent> LocalEventsView
        {
            get => _localEventsView;
            set
            {
                _localEventsView = value;
                OnPropertyChanged(nameof(LocalEventsView));
            }
        }
        public string Query
        {
            get => _query;
            set
            {
                _query = value;
                OnPropertyChanged(nameof(Query));
            }
        }

        DataProvider dataProvider = DataProvider.Instance;
        private List<LocalEvent> _localEvents;
        private ObservableCollection<LocalEvent> _localEventsView;
        private string _query;

        public LogsViewModel() 
        {
            LocalEventsView = new ObservableCollection<LocalEvent>();
            // The range runs from midnight seven days ago to midnight tomorrow, so all of today is
            // included. A failed result or an error callback leaves the view empty.
            APICalls.GetLocalEvents(DateTime.Today.AddDays(-7), DateTime.Today.AddDays(1)).Await(result =>
            {
                if (result.Succeeded)
                {
                    LocalEvents = result.Data;
                    // Comparing b to a sorts by descending time, newest first, in place on the
                    // list from the result.
                    LocalEvents.Sort((a, b) => b.Time.CompareTo(a.Time));
                    BuildObservableCollection();
                }
            },
                err => { });

            GateKeeper.Client.Windows.DataProvider.Instance.OnSessionLockEventReceived += Instance_OnSessionLockEventRecevied;
        }


        private void Instance_OnSessionLockEventRecevied(object sender, LockEventReceivedEventArgs e)
        {
            ClearData();
        }

        private void ClearData()
        {
            LocalEvents = new List<LocalEvent>();
            LocalEventsView = new ObservableCollection<LocalEvent>();
        }

        public IAsyncRelayCommand SearchCommand => new AsyncRelayCommand(SearchCommandAsync);
        /// <summary>
        /// The filter runs synchronously; the completed task only fits the async command signature.
        /// </summary>
        private async Task SearchCommandAsync()
        {
            BuildObservableCollection();
            await Task.CompletedTask;
        }

        /// <summary>
        /// Each call assigns a new collection instead of editing the current one, so bindings pick
        /// up the new instance through the property notification. An empty query copies every
        /// event. Otherwise an event is kept when its Type or Message contains the query ignoring
        /// case, so "lock" matches a Type of "SessionLock".
        /// </summary>
        private void BuildObservableCollection()
        {
            if (LocalEvents != null)
            {
                if (string.IsNullOrEmpty(Query))
                {
                    LocalEventsView = new ObservableCollection<LocalEvent>(LocalEvents);
                }
                else
                {
                    LocalEventsView = new ObservableCollection<LocalEvent>(LocalEvents.Where(x => x.Type.ToLower().Contains(Query.ToLower()) || x.Message.ToLower().Contains(Query.ToLower())).ToList());
                }
            }
            else
            {
                LocalEventsView = new ObservableCollection<LocalEvent>();
            }
        }

        public void Dispose()
        {
            // The lists are emptied before the lock handler is removed.
            ClearData();
            GateKeeper.Client.Windows.DataProvider.Instance.OnSessionLockEventReceived -= Instance_OnSessionLockEventRecevied;
        }
    }
}
