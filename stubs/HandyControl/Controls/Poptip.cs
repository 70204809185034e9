// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows.Controls;

namespace HandyControl.Controls
{
    /// <summary>A hint bubble shown beside a control.</summary>
    public class Poptip : ContentControl
    {
    }
}
