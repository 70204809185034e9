// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
namespace HandyControl.Controls
{
    public class ComboBox : System.Windows.Controls.ComboBox
    {
    }
}
