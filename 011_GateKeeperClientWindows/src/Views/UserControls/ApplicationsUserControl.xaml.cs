using GateKeeper.Client.Windows.Extensions;
using GateKeeper.Client.Windows.Models;
using GateKeeper.Client.Windows.Views.Drawers;
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using HandyControl.Controls;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    public partial class ApplicationsUserControl : UserControl
    {
        #region Fields

        /// <summary>
        /// GrowlToken of the drawer view to use for the notification alert
        /// </summary>
        private string GrowlToken = "ApplicationsDrawerView";

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplicationsUserControl"/> class.
        /// 
        /// Details: Represents a user control for managing applications. The control displays a data grid
        /// of applications along with actions to delete selected applications by calling the "DeleteApp()" method.
        /// The control also handles the delete button click event, displays the toast alerts.
        /// </summary>
        public ApplicationsUserControl()
        {
            // Only builds the XAML tree. The data grid gets its rows from elsewhere, not from this
            // constructor.
            InitializeComponent();
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Event: Remove an application from the DO NOT SHOW list clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // This view model is created on each click but never read afterwards in this handler.
            var viewModel = new ViewModels.ApplicationsViewModel();
            // CurrentItem is the row that has keyboard focus, so the delete button acts on
            // whichever row is current when it is clicked. The null check below skips the whole
            // prompt when no row is current or the item is not an Applications.
            var application = this.ApplicationsDataGrid.CurrentItem as Applications;
            if (application != null)
            {
                // The growl token sends the prompt and every later toast to the applications
                // drawer's growl panel, so they show only where that token is registered.
                Growl.Ask(new GrowlInfoModel("Are you sure you want to remove this application from the DO NOT SHOW list?", GrowlToken)
                {
                    ActionBeforeClose = (isConfirmed) =>
                    {
                        // Declining the prompt makes no API call, but the growl still closes
                        // because true is returned below.
                        if (isConfirmed)
                        {
                            // build the api call
                            var apiCall = APICalls.DeleteApp(application.ID);
                            // run this task and continue on success or error
                            apiCall.Await(
                                // on success
                                result =>
                                {
                                    // if api call succeeded
                                    if (result.Succeeded)
                                    {
                                        // display success growl toast
                                        Growl.Success(new GrowlInfoModel("Successfully removed the application from the DO NOT SHOW list", GrowlToken));
                                    }
                                    else
                                    {
                                        // display error growl, indicate that this app could not be deleted
                                        Growl.Warning(new GrowlInfoModel(result.ErrorMessage, GrowlToken));
                                    }
                                },
                                // when a new exception issue arises
                                err =>
                                {
                                    // Exceptions from the call are shown as raw exception text,
                                    // while a failed result shows the server's ErrorMessage.
                                    Growl.Warning(new GrowlInfoModel(err.Message, GrowlToken));
                                });
                        }
                        // Returning true lets the ask-growl close whatever the answer was, and
                        // before the API call finishes.
                        return true;
                    }
                });
            }
        }
        #endregion
    }

}
