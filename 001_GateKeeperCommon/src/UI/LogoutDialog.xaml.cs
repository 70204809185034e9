/*
 * Counts down from 30 seconds, one tick per second on a timer thread, and moves label updates onto
 * the UI thread. When the count reaches zero the dialog closes with false; Cancel stops the timer
 * and closes with true, so true means the user stopped the countdown.
 */
using System;
using System.Windows;
using System.Timers;

namespace GateKeeper.Common.UI {
  /// <summary>
  /// Interaction logic for LogoutDialog.xaml
  /// </summary>
  public partial class LogoutDialog : Window {
    private Timer t;
    private int timeRemaining = 30;

    public LogoutDialog() {
      // Wires the cancel handler before the timer exists; the handler reads t only at click time,
      // so it sees the timer created below.
      launchLogoutDialog();

      t = new Timer(1000);
      t.AutoReset = true;
      t.Enabled = true;

      t.Elapsed += (object a, ElapsedEventArgs e) => {
        // Decremented on the timer thread. After the 30th tick the label shows "0 s" and the
        // dialog disposes the timer and closes.
        timeRemaining--;
        Dispatcher.Invoke(new Action(() => {
          logoutTimeLabel.Content = timeRemaining.ToString() + " s";
          if (timeRemaining <= 0) {
            t.Dispose();
            DialogResult = false;
            Close();
          }
        }));
      };
    }

    public void launchLogoutDialog() {
      InitializeComponent();

      cancelButton.Click += (object sender, RoutedEventArgs e) => {
        t.Dispose();
        DialogResult = true;
        Close();
      };
    }
  }
}
