/*
 * Shows a caption, a message and a type icon, with OK/Cancel or Yes/No buttons.
 */
using System.Windows;

namespace GateKeeper.Common.UI {
  /// <summary>
  /// Interaction logic for ConfirmDialog.xaml
  /// </summary>
  public partial class ConfirmDialog : Window {
    public ConfirmDialog(string caption, string message, DialogType type = DialogType.Info, DialogButtons confirmType = DialogButtons.OKCancel, bool showInTaskbar = false) {
      InitializeComponent();
      Title = caption;
      ShowInTaskbar = showInTaskbar;
      messageText.Text = message;
      imageIcon.Source = DialogUtil.GetImage(type);
      if (confirmType == DialogButtons.YesNo) {
        okButton.Content = "Yes";
        cancelButton.Content = "No";
      }
      // On a modal window, setting DialogResult to true also closes it, so no Close call is
      // needed.
      okButton.Click += (object sender, RoutedEventArgs e) => {
        DialogResult = true;
      };
    }
  }
}
