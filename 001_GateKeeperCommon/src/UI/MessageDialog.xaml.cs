/*
 * Shows a caption, a message and a type icon with a single OK button.
 */
using System.Windows;

namespace GateKeeper.Common.UI {
  /// <summary>
  /// Interaction logic for MessageDialog.xaml
  /// </summary>
  public partial class MessageDialog : Window {
    public MessageDialog(string caption, string message, DialogType type = DialogType.Info, bool showInTaskbar = false) {
      InitializeComponent();
      Title = caption;
      ShowInTaskbar = showInTaskbar;
      messageText.Text = message;
      imageIcon.Source = DialogUtil.GetImage(type);
      // OK closes without setting DialogResult, so ShowDialog returns false.
      okButton.Click += (object sender, RoutedEventArgs e) => {
        Close();
      };
    }
  }
}
