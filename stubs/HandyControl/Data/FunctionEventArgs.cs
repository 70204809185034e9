// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System.Windows;

namespace HandyControl.Data
{
    /// <summary>Event data carrying one value, such as a StepBar's new step.</summary>
    public class FunctionEventArgs<T> : RoutedEventArgs
    {
        public T Info { get; set; }
    }
}
