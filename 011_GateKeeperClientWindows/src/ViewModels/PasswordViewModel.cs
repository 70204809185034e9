/*
 * Holds the fields of one stored credential being edited, together with flags for revealing the
 * secret and for whether the drawer is adding or editing. Each setter stores its value and raises
 * a change notification. A session lock event from the shared DataProvider calls ClearData, so
 * typed passwords and data don't remain in memory-bound fields after the screen locks.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class PasswordViewModel : ViewModelBase
    {
        public Guid ID
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(ID));
            }
        }
        public string Type
        {
            get => _type;
            set
            {
                _type = value;
                OnPropertyChanged(nameof(Type));
            }
        }
        public string Username
        {
            get => _username; 
            set 
            {
                _username = value;
                OnPropertyChanged(nameof(Username));
            }
        }
        public string Domain
        {
            get => _domain;
            set
            {
                _domain = value;
                OnPropertyChanged(nameof(Domain));
            }
        }
        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }
        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                _confirmPassword = value;
                OnPropertyChanged(nameof(ConfirmPassword));
            }
        }
        public string Data
        {
            get => _data;
            set
            {
                _data = value;
                OnPropertyChanged(nameof(Data));
            }
        }
        public bool ShowSecret
        {
            get => _showSecret;
            set
            {
                _showSecret = value;
                OnPropertyChanged(nameof(ShowSecret));
            }
        }

        public string DomainIdentifier
        {
            get => _domainIdentifier;
            set
            {
                _domainIdentifier = value;
                OnPropertyChanged(nameof(DomainIdentifier));
            }
        }

        public string Meta
        {
            get => _meta;
            set
            {
                _meta = value;
                OnPropertyChanged(nameof(Meta));
            }
        }
        
        public bool IsAddDrawer
        {
            get => _isAddDrawer;
            set
            {
                _isAddDrawer = value;
                OnPropertyChanged(nameof(IsAddDrawer));
            }
        }

        public string DrawerTitle
        {
            get => _drawerTitle;
            set
            {
                _drawerTitle = value;
                OnPropertyChanged(nameof(DrawerTitle));
            }
        }

        Guid _id;
        string _type;
        string _username;
        string _domain;
        string _password;
        string _confirmPassword;
        string _data;
        bool _showSecret;
        string _domainIdentifier;
        string _meta;
        bool _isAddDrawer;
        string _drawerTitle;

        /// <summary>
        /// Each instance registers with the provider singleton when it is created, so every live
        /// instance is wiped on each session lock event.
        /// </summary>
        public PasswordViewModel()
        {
            DataProvider.Instance.OnSessionLockEventReceived += Instance_OnSessionLockEventRecevied;
        }

        private void Instance_OnSessionLockEventRecevied(object sender, LockEventReceivedEventArgs e)
        {
            ClearData();
        }

        /// <summary>
        /// Public, so the caller can reset the form directly as well as on lock. ID goes to
        /// Guid.Empty, the text fields become empty strings and ShowSecret becomes false. Type is
        /// reset to "1" rather than empty. IsAddDrawer and DrawerTitle keep their current values.
        /// </summary>
        public void ClearData()
        {
            ID = Guid.Empty;
            Username = string.Empty;
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            Domain = string.Empty;
            Data = string.Empty;
            Meta = string.Empty;
            ShowSecret = false;
            DomainIdentifier = string.Empty;
            Type = "1";
        }
    }
}
