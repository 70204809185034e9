// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows.Controls;

namespace HandyControl.Controls
{
    public class CircleProgressBar : ProgressBar
    {
    }
}
