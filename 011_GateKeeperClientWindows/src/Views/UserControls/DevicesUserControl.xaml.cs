using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    public partial class DevicesUserControl : UserControl
    {
        #region Fields
        /// <summary>
        /// GrowlToken of the drawer view to use for the notification alert
        /// </summary>
        private string GrowlToken = "TokensDrawerView";

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="DevicesUserControl"/> class.
        /// 
        /// Details: Represents a user control for managing devices where devices are also called tokens. 
        /// The control displays a data grid of devices along with actions to edit or delete selected devices:
        /// editing the PIN of selected device by opening the EditPINDrawer, and deleting
        /// selected devices by calling the "DeleteDevice()" method.
        /// The control also handles the edit button and delete button click events, displays the toast alerts.
        /// </summary>
        public DevicesUserControl()
        {
            // Only builds the XAML tree. The rows come from elsewhere.
            InitializeComponent();
        }
        #endregion

        #region Event handlers
        /// <summary>
        /// Event: On edit button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no row is current or the item is not a Device.
            var device = this.DevicesDataGrid.CurrentItem as Device;
            if (device != null)
                new Views.Drawers.EditPINDrawer(device);
        }

        /// <summary>
        /// Event: On delete button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Takes the focused row, so the action applies to the row whose button was clicked
            // only when that row is current.
            var device = this.DevicesDataGrid.CurrentItem as Device;
            if (device != null)
            {
                // This token routes the prompt and its toasts to the tokens drawer's growl panel.
                Growl.Ask(new GrowlInfoModel("Are you sure you want to delete this token?", GrowlToken)
                {
                    ActionBeforeClose = (isConfirmed) =>
                    {
                        // A declined prompt does nothing and the growl still closes.
                        if (isConfirmed)
                        {
                            // build the api call
                            var apiCall = APICalls.DeleteDevice(device.ID);

                            // run this task and continue on success or error
                            apiCall.Await(
                                // on success
                                result =>
                                {
                                    // if api call succeeded
                                    if (result.Succeeded)
                                    {
                                        // display success growl toast
                                        Growl.Success(new GrowlInfoModel("Successfully deleted the token", GrowlToken));
                                    }
                                    else
                                    {
                                        // display error growl, indicate that this token could not be deleted
                                        Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                                    }
                                },
                                // when a new exception issue arises
                                err =>
                                {
                                    // Shows the exception message directly. Failed results show
                                    // the server error instead.
                                    Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
                                });
                        }
                        // Returning true closes the prompt right away, before the delete call
                        // completes.
                        return true;
                    }
                });
            }
        }
        #endregion
    }
}
