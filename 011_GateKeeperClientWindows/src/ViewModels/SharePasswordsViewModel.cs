/*
 * Loads the full user list from the server and shows a filtered copy of it that can be searched by
 * name or email. The constructor subscribes to session-lock events and starts an asynchronous
 * fetch of all users. When the fetch succeeds, ShareUsers holds the full list and
 * BuildObservableCollection derives ShareUsersView from it and Query. A session lock clears the
 * query, the list and the view.
 */
using GateKeeper.Client.Windows.Commands;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using HandyControl.Controls;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class SharePasswordsViewModel : ViewModelBase
    {
        private string GrowlToken = "SharePasswordDrawer";

        private Guid _credentialId;

        /// <summary>
        /// Full list from the server; ShareUsersView is rebuilt from it on load and on each search,
        /// not edited in place.
        /// </summary>
        private List<ShareUser> _shareUsers;

        private ObservableCollection<ShareUser> _shareUsersView;

        private string _query;

        public Guid CredentialId
        {
            get { return _credentialId; }
            set
            {
                _credentialId = value;
                OnPropertyChanged(nameof(CredentialId));
            }
        }

        public List<ShareUser> ShareUsers
        {
            get { return _shareUsers; }
            set
            {
                _shareUsers = value;
                OnPropertyChanged(nameof(ShareUsers));
            }
        }

        public ObservableCollection<ShareUser> ShareUsersView
        {
            get { return _shareUsersView; }
            set
            {
                _shareUsersView = value;
                OnPropertyChanged(nameof(ShareUsersView));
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

        public SharePasswordsViewModel()
        {
            DataProvider.Instance.OnSessionLockEventReceived += Instance_OnSessionLockEventRecevied;

            // The fetch is not awaited, so the constructor returns first and ShareUsersView stays
            // null until the success callback builds it. A failed result shows the server's error
            // message, while a thrown error shows a fixed warning.
            APICalls.GetAllUsers(null, null).Await(result =>
            {
                if (result.Succeeded)
                {
                    ShareUsers = result.Data;
                    BuildObservableCollection();
                }
                else
                {
                    Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                }

            }, err =>
            {
                Growl.Warning(new GrowlInfoModel("Could not retrieve list of users", GrowlToken));

            });
        }

        private void Instance_OnSessionLockEventRecevied(object sender, LockEventReceivedEventArgs e)
        {
            ClearData();
        }

        public IAsyncRelayCommand SearchCommand
        {
            get
            {
                return new AsyncRelayCommand(SearchCommandAsync);
            }
        }

        /// <summary>
        /// Runs synchronously; awaiting the completed task only satisfies the async signature.
        /// </summary>
        private async System.Threading.Tasks.Task SearchCommandAsync()
        {

            BuildObservableCollection();
            await Task.CompletedTask;
        }

        /// <summary>
        /// A null ShareUsers gives an empty view, and an empty Query shows every user.
        /// </summary>
        private void BuildObservableCollection()
        {
            if (ShareUsers != null)
            {
                if (string.IsNullOrEmpty(Query))
                {
                    ShareUsersView = new ObservableCollection<ShareUser>(ShareUsers);
                }
                else
                {
                    // Case-insensitive substring match on name or email; for example, Query "an"
                    // matches a user named Dana.
                    ShareUsersView = new ObservableCollection<ShareUser>(ShareUsers.Where(x => x.Name.ToLower().Contains(Query.ToLower()) || x.Email.ToLower().Contains(Query.ToLower())).ToList());
                }
            }
            else
            {
                ShareUsersView = new ObservableCollection<ShareUser>();
            }
        }

        /// <summary>
        /// The full list is fetched only in the constructor, so after a lock this instance holds no
        /// users and searches return an empty view.
        /// </summary>
        private void ClearData()
        {
            Query = string.Empty;
            ShareUsersView = new ObservableCollection<ShareUser>();
            ShareUsers = new List<ShareUser>();
        }
    }
}
