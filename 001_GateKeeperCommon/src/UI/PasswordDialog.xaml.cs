using System.Windows;

namespace GateKeeper.Common.UI {
  /// <summary>
  /// Asks for a password or PIN once (036 and 038 confirm the PIN with it); ShowDialog is true on OK.
  /// </summary>
  public partial class PasswordDialog : Window {

    public string Password {
      get { return passBox.Password; }
    }

    public PasswordDialog(string caption, string message, DialogType type = DialogType.Info, bool showInTaskbar = false) {
      InitializeComponent();
      Title = caption;
      ShowInTaskbar = showInTaskbar;
      messageText.Text = message;
      imageIcon.Source = DialogUtil.GetImage(type);
      okButton.Click += (object sender, RoutedEventArgs e) => {
        DialogResult = true;
      };
    }
  }
}
