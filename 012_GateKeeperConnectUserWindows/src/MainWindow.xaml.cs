/*
 * A WPF window asks for a PIN, looks up the matching credentials and connects one of them. It
 * closes once a connect succeeds or the lookup reports a super user. The window starts in PIN
 * mode, with the password box and OK button. When the lookup yields more than one distinct user,
 * it switches to a selection list with Select and Cancel. A failed selection and Cancel both
 * return it to PIN mode. The credentials field and usersList.Items are filled in the same order,
 * so the list's SelectedIndex points straight into credentials.
 */
using GateKeeper.Common;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace GateKeeper.ConnectUser.Windows
{
    public partial class MainWindow : Window
    {
        private Guid appID;
        /// <summary>
        /// Holds one credential per distinct UserID, kept in the same order as usersList.Items.
        /// selectButton_Click relies on that alignment.
        /// </summary>
        private List<FindCredentialsResponseCredential> credentials = new List<FindCredentialsResponseCredential>();

        public MainWindow(Guid appID)
        {
            InitializeComponent();

            WindowState = WindowState.Normal;

            this.appID = appID;

            this.Loaded += MainWindow_Loaded;
        }

        private void CloseWindow()
        {
            // Dispatcher.Invoke runs Close on the window's UI thread, so this can be called from
            // another thread.
            this.Dispatcher.Invoke(() =>
            {
                Close();
            });
        }

        /// <summary>
        /// Each load resets the window to PIN mode. Enter triggers OK, and the password box is
        /// cleared and focused.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Log.Information("Opened Connect User window");
            this.Dispatcher.Invoke(() =>
            {
                passBox.Visibility = Visibility.Visible;
                usersList.Visibility = Visibility.Hidden;
                okButton.Visibility = Visibility.Visible;
                selectButton.Visibility = Visibility.Hidden;
                cancelButton.Visibility = Visibility.Hidden;
                selectButton.IsDefault = false;

                usersList.Items.Clear();

                passBox.Password = "";
                passBox.Focus();
                okButton.IsDefault = true;
            });
        }

        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty PIN only logs a warning and sends no request.
            if(passBox.Password.Length > 0)
            {
                try
                {
                    Log.Information("PIN Entered");

                    // The call blocks the UI thread until the local service answers or the request
                    // fails.
                    var response = ConnectUserAPICalls.FindCredentials(passBox.Password);

                    if(response.ResponseCode == LoginResponseCode.Success)
                    {
                        // A super user closes the window without connecting any credential.
                        if (response.SuperUser == true)
                        {
                            Log.Information("Found Super User");
                            Close();
                        }
                        else
                        {

                            // Duplicates by UserID are dropped, so one user with several
                            // credentials yields only the first. The list is cleared first, so
                            // entries from an earlier PIN in this window do not count toward the
                            // totals below.
                            credentials.Clear();
                            usersList.Items.Clear();
                            foreach (var credential in response.Credentials)
                            {
                                if(credentials.Any(x => x.UserID == credential.UserID) == false)
                                {
                                    credentials.Add(credential);
                                    usersList.Items.Add(credential.DisplayName);
                                }
                            }

                            // Example: credentials for users A, A and B leave two entries, so the
                            // selection list is shown. Credentials for A and A alone leave one
                            // entry, which is connected at once.
                            if (credentials.Count == 1)
                            {
                                // An exception from ConnectCredential here reaches the catch
                                // below, where it is logged as "User not found" and the PIN is
                                // cleared.
                                if(ConnectUserAPICalls.ConnectCredential(credentials.First()) == true)
                                {
                                    Console.WriteLine(response);
                                    Log.Information("User Connected: " + credentials.First().DisplayName);
                                    Close();
                                }
                                else
                                {
                                    Log.Error("Failed to connect credential");
                                    passBox.Password = "";
                                }
                            }
                            else if (credentials.Count > 1)
                            {
                                this.Dispatcher.Invoke(() =>
                                {
                                    okButton.Visibility = Visibility.Hidden;
                                    passBox.Visibility = Visibility.Hidden;
                                    usersList.Visibility = Visibility.Visible;
                                    selectButton.Visibility = Visibility.Visible;
                                    cancelButton.Visibility = Visibility.Visible;
                                    selectButton.IsDefault = true;
                                    // Preselecting the first entry keeps SelectedIndex valid, so
                                    // pressing Enter on Select reads an existing credential.
                                    usersList.SelectedIndex = 0;
                                });
                            }
                            else
                            {
                                Log.Information("No valid credential found");
                                passBox.Password = "";
                            }
                        }
                    }
                    else
                    {
                        // Any response code other than Success takes the same path as a failed
                        // request: it is logged and the PIN is cleared.
                        throw new Exception();
                    }
                }
                catch(Exception err)
                {
                    Console.WriteLine(err.Message);
                    Log.Error("User not found: " + err.Message);
                    passBox.Password = "";
                }
            }
            else
            {
                Log.Warning("PIN is empty");
            }
        }

        private void selectButton_Click(object sender, RoutedEventArgs e)
        {
            // This index matches the position in credentials because okButton_Click filled both
            // lists together.
            var index = usersList.SelectedIndex;

            // An exception thrown here is treated as a failed connect.
            bool connected;
            try
            {
                connected = ConnectUserAPICalls.ConnectCredential(credentials[index]) == true;
            }
            catch (Exception err)
            {
                Log.Error("Failed to connect credential: " + err.Message);
                connected = false;
            }

            if (connected)
            {
                Log.Information("User Connected: " + credentials[index].DisplayName);
                Close();
            }
            else
            {
                Log.Error("Failed to connect credential");
                passBox.Password = "";

                // Any failure discards every candidate and returns to PIN mode, so the user must
                // enter the PIN again to retry.
                this.Dispatcher.Invoke(() =>
                {
                    passBox.Visibility = Visibility.Visible;
                    usersList.Visibility = Visibility.Hidden;
                    okButton.Visibility = Visibility.Visible;
                    selectButton.Visibility = Visibility.Hidden;
                    cancelButton.Visibility = Visibility.Hidden;

                    usersList.Items.Clear();
                    credentials.Clear();
                });
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel drops the candidates and returns to a cleared, focused PIN box without
            // contacting the service.
            this.Dispatcher.Invoke(() =>
            {
                passBox.Visibility = Visibility.Visible;
                usersList.Visibility = Visibility.Hidden;
                okButton.Visibility = Visibility.Visible;
                selectButton.Visibility = Visibility.Hidden;
                cancelButton.Visibility = Visibility.Hidden;

                usersList.Items.Clear();
                credentials.Clear();
                passBox.Password = "";
                passBox.Focus();
            });
        }
    }
}
