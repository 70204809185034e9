/*
 * Lets the user choose phone or key pairing. Each button stores its choice in PairMode and closes
 * the window, and the caller reads the choice afterwards.
 */
using GateKeeper.Retail.Service;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GateKeeper.Retail.UI
{
    /// <summary>
    /// Interaction logic for RegisterTypeDialog.xaml
    /// </summary>
    public partial class RegisterTypeDialog : Window
    {
        public PairMode PairMode { get; set; }

        public RegisterTypeDialog()
        {
            this.InitializeComponent();

            // None stays set if the user cancels or closes the window another way, which tells the
            // caller that nothing was chosen.
            this.PairMode = PairMode.None;

            this.cancelButton.Click += (a, e) =>
            {
                this.Close();
            };

            this.phoneButton.Click += (a, e) =>
            {
                this.PairMode = PairMode.Phone;
                this.Close();
            };

            this.keyButton.Click += (a, e) =>
            {
                this.PairMode = PairMode.Key;
                this.Close();
            };
        }
    }
}
