/*
 * Asks the user to enter a PIN twice. OK closes the dialog with a true result only when the first
 * entry has at least four characters and both entries match; otherwise an error message is shown
 * and the dialog stays open. Cancel, or closing the window any other way, gives a false result.
 */
using System;
using System.Windows;

namespace GateKeeper.Common.UI {
  /// <summary>
  /// Interaction logic for ChoosePinDialog.xaml
  /// </summary>
  public partial class ChoosePinDialog : Window {

    public string Password {
      get { return passBox1.Password; }
      // Runs through the Dispatcher so it can be called from other threads, and fills both boxes
      // so that a preset value passes the match check.
      set { Dispatcher.Invoke(new Action(() => passBox1.Password = passBox2.Password = value)); }
    }

    public ChoosePinDialog(DialogButtons buttons = DialogButtons.OKCancel, bool showInTaskbar = false) {
      InitializeComponent();
      ShowInTaskbar = showInTaskbar;
      if (buttons == DialogButtons.SkipOK) {
        // SkipOK only relabels the cancel button; pressing it still gives a false result.
        cancelButton.Content = "Skip";
      }
      Closing += (object sender, System.ComponentModel.CancelEventArgs e) => {
        // Makes closing from the title bar give an explicit false result when no button set one.
        if (!DialogResult.HasValue) {
          DialogResult = false;
        }
      };
      cancelButton.Click += (object sender, RoutedEventArgs e) => {
        DialogResult = false;
        Close();
      };
      okButton.Click += (object sender, RoutedEventArgs e) => {
        if (passBox1.Password.Length < 4) {
          new MessageDialog("Error", "PIN must be at least 4 characters long.", DialogType.Error, showInTaskbar).ShowDialog();
          return;
        }
        if (passBox1.Password != passBox2.Password) {
          new MessageDialog("Error", "PINs do not match.", DialogType.Error, showInTaskbar).ShowDialog();
          return;
        }
        DialogResult = true;
        Close();
      };
    }
  }
}
