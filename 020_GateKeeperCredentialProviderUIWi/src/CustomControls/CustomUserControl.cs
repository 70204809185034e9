using System.Windows.Controls;

namespace GateKeeper.CredentialProviderUI.Windows.CustomControls
{
    /// <summary>
    /// The base of the window's pages.
    /// </summary>
    public class CustomUserControl : UserControl
    {
    }
}
