/*
 * Backs a multi-step enrollment form that gathers a profile, an account credential and a token
 * device, with StepIndex tracking the current step. Each setter stores its value and raises a
 * change notification. The AccountType and TokenType setters also recompute display labels, so
 * those labels follow whatever code is assigned. A session lock event from the shared DataProvider
 * resets the form to defaults through ClearData, which is private and reached only through that
 * event.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class EnrollmentViewModel : ViewModelBase
    {
        public int StepIndex
        {
            get => _stepIndex;
            set
            {
                _stepIndex = value;
                OnPropertyChanged(nameof(StepIndex));
            }
        }

        public string FirstName
        {
            get => _firstName;
            set
            {
                _firstName = value;
                OnPropertyChanged(nameof(FirstName));
            }
        }
        public string LastName
        {
            get => _lastName;
            set
            {
                _lastName = value;
                OnPropertyChanged(nameof(LastName));
            }
        }
        public string Email
        {
            get => _email;
            set
            {
                _email = value;
                OnPropertyChanged(nameof(Email));
            }
        }
        public string Phone
        {
            get => _phone;
            set
            {
                _phone = value;
                OnPropertyChanged(nameof(Phone));
            }
        }
        public bool SkipCredential
        {
            get => _skipCredential;
            set
            {
                _skipCredential = value;
                OnPropertyChanged(nameof(SkipCredential));
            }
        }

        // Credential Step
        public string AccountType
        {
            get => _accountType; 
            set 
            { 
                // The code "0" selects the local form, which sets DomainIdentifier to "Computer
                // Name" and the display name to "LOCAL". Any other value, including empty or null,
                // gives "Domain" and "DOMAIN". Both derived properties raise their own
                // notifications before AccountType's.
                _accountType = value;
                DomainIdentifier = _accountType == "0" ? "Computer Name" : "Domain" ;
                AccountTypeDisplayName = (_accountType == "0") ? "LOCAL" : "DOMAIN";
                OnPropertyChanged(nameof(AccountType)); 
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

        // Device
        public string DeviceID
        {
            get => _deviceID;
            set
            {
                _deviceID = value;
                OnPropertyChanged(nameof(DeviceID));
            }
        }
        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                _serialNumber = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }
        public string TokenType
        {
            get => _tokenType;
            set
            {
                _tokenType = value;
                // Maps the code to a label by exact string match: "0" is GKCHAIN, "1" HALBERD, "7"
                // SMARTCARD and "2" ANDROID. Every other value, such as "3", "" or null, falls
                // through to iOS.
                TokenTypeDisplayName = (_tokenType == "0") ? "GKCHAIN" : (_tokenType == "1") ? "HALBERD" : (_tokenType == "7") ? "SMARTCARD" : ((_tokenType == "2") ? "ANDROID" : "iOS");
                OnPropertyChanged(nameof(TokenType));
            }
        }
        public string SecureKey
        {
            get => _secureKey;
            set
            {
                _secureKey = value;
                OnPropertyChanged(nameof(SecureKey));
            }
        }
        public string Pin
        {
            get => _pin;
            set
            {
                _pin = value;
                OnPropertyChanged(nameof(Pin));
            }
        }
        public string ConfirmPin
        {
            get => _confirmPin;
            set
            {
                _confirmPin = value;
                OnPropertyChanged(nameof(ConfirmPin));
            }
        }


        /// <summary>
        /// Derived from AccountType, so a direct assignment is overwritten the next time
        /// AccountType is set.
        /// </summary>
        public string DomainIdentifier
        {
            get => _domainIdentifier;
            set
            {
                _domainIdentifier = value;
                OnPropertyChanged(nameof(DomainIdentifier));
            }
        }
        public string AccountTypeDisplayName
        {
            get => _accountTypeDisplayName;
            set
            {
                _accountTypeDisplayName = value;
                OnPropertyChanged(nameof(AccountTypeDisplayName));
            }
        }
        /// <summary>
        /// Derived from TokenType and overwritten whenever TokenType is set.
        /// </summary>
        public string TokenTypeDisplayName
        {
            get => _tokenTypeDisplayName;
            set
            {
                _tokenTypeDisplayName = value;
                OnPropertyChanged(nameof(TokenTypeDisplayName));
            }
        }

        /// <summary>
        /// Current step of the form; ClearData puts it back to 0.
        /// </summary>
        private int _stepIndex;
        // Profile
        private string _firstName;
        private string _lastName;
        private string _email;
        private string _phone;
        private bool _skipCredential;
        // Credential
        private string _accountType;
        private string _username;
        private string _domain;
        private string _password;
        private string _confirmPassword;
        // Device
        private string _deviceID;
        private string _serialNumber;
        private string _tokenType;
        private string _secureKey;
        private string _pin;
        private string _confirmPin;

        private string _domainIdentifier;
        private string _accountTypeDisplayName;
        private string _tokenTypeDisplayName;

        public EnrollmentViewModel()
        {
            DataProvider.Instance.OnSessionLockEventReceived += Instance_OnSessionLockEventRecevied;
        }

        private void Instance_OnSessionLockEventRecevied(object sender, LockEventReceivedEventArgs e)
        {
            ClearData();
        }

        /// <summary>
        /// Fields are cleared in declaration order. AccountType is first set to empty, which
        /// briefly produces the "Domain" and "DOMAIN" labels. It is then set to "0" at the end, so
        /// the final labels are "Computer Name" and "LOCAL". TokenType resets to "1" rather than
        /// empty, which leaves the HALBERD label showing, and SkipCredential returns to false.
        /// </summary>
        private void ClearData()
        {
            StepIndex = 0;
            FirstName = string.Empty;
            LastName = string.Empty;
            Email = string.Empty;
            Phone = string.Empty;
            SkipCredential = false;
            AccountType = string.Empty;
            Username = string.Empty;
            Domain = string.Empty;
            Password = string.Empty;
            ConfirmPassword = string.Empty;
            DeviceID = string.Empty;
            SerialNumber = string.Empty;
            TokenType = "1";
            SecureKey = string.Empty;
            Pin = string.Empty;
            ConfirmPin = string.Empty;
            AccountType = "0";
        }
    }
}
