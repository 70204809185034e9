/*
 * Backs a slide-out drawer that either creates a new credential or edits an existing one,
 * depending on which constructor runs. Both constructors fill a PasswordViewModel and make it the
 * DataContext, so the XAML fields read and write it directly. The add and edit buttons validate
 * those fields, build an UpdateCredentialDto and send it through APICalls, then report the outcome
 * as a growl. The credential type is held as a numeric string, and the Azure AD choice exists only
 * in the form: it is stored as a Domain credential whose Data is "AzureAD", and it is turned back
 * into the form's choice when editing. Closing the drawer detaches the type handler and releases
 * the view model.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;
using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.ViewModels;

namespace GateKeeper.Client.Windows.Views.Drawers
{
    /// <summary>
    /// Interaction logic for AddOrUpdatePasswordDrawer.xaml
    /// </summary>
    public partial class AddOrUpdatePasswordDrawer : UserControl
    {
        /// <summary>
        /// Every handler uses this view model, and it is set to null on close, so no handler may
        /// run after the drawer has closed.
        /// </summary>
        private PasswordViewModel _passwordViewModel = null;
        private DataProvider dataProvider = DataProvider.Instance;
        /// <summary>
        /// Passed with every growl message this drawer raises.
        /// </summary>
        private string GrowlToken = "AddOrUpdatePasswordDrawer";

        public AddOrUpdatePasswordDrawer()
        {
            InitializeComponent();
            _passwordViewModel = new PasswordViewModel();
            _passwordViewModel.DrawerTitle = "Add Password";
            _passwordViewModel.IsAddDrawer = true;
            // A new entry starts as type "1", which GetDomainIdentifier labels "Website", so the
            // label below is set to match.
            _passwordViewModel.Type = "1";
            _passwordViewModel.DomainIdentifier = "Website";
            this.DataContext = _passwordViewModel;
            // The 400-unit width is divided by the display scale, so with DisplayScale 1.25 the
            // border is 320 wide.
            AddOrUpdatePasswordDrawerBorder.Width = (double)400 / Client.Windows.Properties.Settings.Default.DisplayScale;
            AddOrUpdatePasswordDrawerView.IsOpen = true;
        }

        public AddOrUpdatePasswordDrawer(Credential credential)
        {
            InitializeComponent();
            _passwordViewModel = new PasswordViewModel();
            _passwordViewModel.ID = credential.ID;
            _passwordViewModel.Type = ((int)credential.Type).ToString();
            // A Domain credential whose Data is "azuread" in any letter case is shown as type "8",
            // the form's Azure AD choice. The ?. keeps a null Data from throwing and leaves the
            // type unchanged.
            if (credential.Type == CredentialType.Domain && credential.Data?.ToLower() == "azuread")
            {
                _passwordViewModel.Type = "8";
            }
            _passwordViewModel.Username = credential.Username;
            _passwordViewModel.Domain = credential.Domain;
            // The secret field appears only for type "2", the same type for which Validate
            // requires Data.
            _passwordViewModel.ShowSecret = _passwordViewModel.Type == "2";
            _passwordViewModel.Data = credential.Data;
            _passwordViewModel.Meta = credential.Meta;
            _passwordViewModel.Password = credential.Password;
            // ConfirmPassword is seeded with the stored password, so an edit that leaves the
            // password unchanged still passes the match check in Validate.
            _passwordViewModel.ConfirmPassword = credential.Password;
            _passwordViewModel.DomainIdentifier = GetDomainIdentifier(_passwordViewModel.Type);
            _passwordViewModel.DrawerTitle = "Edit Password";
            _passwordViewModel.IsAddDrawer = false;
            this.DataContext = _passwordViewModel;
            AddOrUpdatePasswordDrawerBorder.Width = (double)400 / Client.Windows.Properties.Settings.Default.DisplayScale;
            AddOrUpdatePasswordDrawerView.IsOpen = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            AddOrUpdatePasswordDrawerView.IsOpen = false;
        }

        private void AddOrUpdatePasswordDrawer_Closed(object sender, RoutedEventArgs e)
        {
            // This is detached first because the view model is nulled below, and a later selection
            // change would otherwise dereference null in the handler.
            Type.SelectionChanged -= Type_SelectionChanged;

            // We need to manually do this here
            var disposable = this.DataContext as IDisposable;
            disposable?.Dispose();
            _passwordViewModel = null;

            this.DataContext = null;
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate())
            {
                return;
            }

            // Enum.TryParse accepts the numeric string; if parsing fails, type holds the enum's
            // default value.
            Enum.TryParse(_passwordViewModel.Type, out CredentialType type);
            // Azure AD is sent as a Domain credential tagged with Data "AzureAD", which is what
            // the edit constructor looks for. Otherwise Data is sent only for Password_With_OTP,
            // and Meta is left unset on creation.
            UpdateCredentialDto credential = new UpdateCredentialDto
            {
                Type = type == CredentialType.AzureAD ? CredentialType.Domain : type,
                Username = _passwordViewModel.Username,
                Domain = _passwordViewModel.Domain,
                Password = _passwordViewModel.Password,
                Data = type == CredentialType.AzureAD ? "AzureAD" : type == CredentialType.Password_With_OTP ? _passwordViewModel.Data : null,
                Validate = false
            };

            // Both outcomes only raise a growl; the drawer stays open and its fields keep their
            // values.
            APICalls.CreateCredential(credential).Await((result) =>
            {
                if (result.Succeeded)
                {
                    Growl.Success(new GrowlInfoModel("Successfully added the password", GrowlToken));
                }
                else
                {
                    Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                }
            }, (err) =>
            {
                Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
            });
        }

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Validate())
            {
                return;
            }

            // Unlike adding, an edit sends the ID and Meta, and sends the view model's Data for
            // every non-Azure type.
            Enum.TryParse(_passwordViewModel.Type, out CredentialType type);
            APICalls.UpdateCredential(new UpdateCredentialDto
            {
                ID = _passwordViewModel.ID,
                Type = type == CredentialType.AzureAD ? CredentialType.Domain : type,
                Username = _passwordViewModel.Username,
                Domain = _passwordViewModel.Domain,
                Password = _passwordViewModel.Password,
                Data = type == CredentialType.AzureAD ? "AzureAD" : _passwordViewModel.Data,
                Meta = _passwordViewModel.Meta,
                Validate = false
            }).Await((result) =>
            {
                if (result.Succeeded)
                {
                    Growl.Success(new GrowlInfoModel("Successfully updated the password", GrowlToken));
                }
                else
                {
                    Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                }
            }, (err) =>
            {
                Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
            });
        }

        /// <summary>
        /// Runs when the selected type changes and keeps the secret field's visibility and the
        /// domain label in step with the chosen type.
        /// </summary>
        private void Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _passwordViewModel.ShowSecret = _passwordViewModel.Type == "2";
            _passwordViewModel.DomainIdentifier = GetDomainIdentifier(_passwordViewModel.Type);
        }

        /// <summary>
        /// Maps the type string to the caption of the domain field. Both "6" and any unlisted
        /// value, including null, give "Domain".
        /// </summary>
        private string GetDomainIdentifier(string type)
        {
            switch (type)
            {
                case "1":
                case "2":
                    return "Website";
                case "4":
                case "5":
                    return "Computer Name";
                case "6":
                    return "Domain";
                case "8":
                    return "Azure AD Domain";
                case "7":
                    return "Process Name";
                default:
                    return "Domain";
            }
        }

        /// <summary>
        /// Checks every field instead of stopping at the first failure, so all empty or mismatched
        /// inputs are flagged at once.
        /// </summary>
        private bool Validate()
        {
            bool validated = true;
            if (string.IsNullOrEmpty(_passwordViewModel.Domain))
            {
                Domain.IsError = true;
                validated = false;
            }
            if (string.IsNullOrEmpty(_passwordViewModel.Username))
            {
                Username.IsError = true;
                validated = false;
            }
            if (string.IsNullOrEmpty(_passwordViewModel.Password))
            {
                Password.IsError = true;
                validated = false;
            }
            if (string.IsNullOrEmpty(_passwordViewModel.ConfirmPassword))
            {
                ConfirmPassword.IsError = true;
                validated = false;
            }
            else if (_passwordViewModel.Password != _passwordViewModel.ConfirmPassword)
            {
                // Reached only when ConfirmPassword is non-empty but differs from Password; the
                // field's message text is replaced for this case.
                ConfirmPassword.ErrorStr = "Passwords do not match";
                ConfirmPassword.IsError = true;
                validated = false;
            }
            // Data is required only for type "2".
            if (string.IsNullOrEmpty(_passwordViewModel.Data) && _passwordViewModel.Type == "2")
            {
                Data.IsError = true;
                validated = false;
            }
            return validated;
        }
    }
}
