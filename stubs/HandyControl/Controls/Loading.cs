// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows.Controls;

namespace HandyControl.Controls
{
    /// <summary>A spinning busy indicator.</summary>
    public class LoadingCircle : Control
    {
    }

    /// <summary>A running-dots busy indicator.</summary>
    public class LoadingLine : Control
    {
    }
}
