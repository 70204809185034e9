using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GateKeeper.Client.Windows.Properties;

namespace GateKeeper.Client.Windows.Helpers
{
    /// <summary>
    /// Decorator to fix dpi issue in the the WPF content in a window host.
    /// </summary>
    public class DpiDecorator : Decorator
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DpiDecorator()
        {
            // The scale is read on each Loaded, so a changed DisplayScale takes effect only when
            // the element loads again.
            Loaded += (s, e) =>
            {
                // The inverse undoes host scaling. For example, DisplayScale 1.5 gives about
                // 0.667. DisplayScale must be positive.
                var visualScale = new ScaleTransform(1d / Properties.Settings.Default.DisplayScale, 1d / Properties.Settings.Default.DisplayScale);
                // A frozen transform is read-only and needs no change tracking.
                if ( visualScale.CanFreeze)
                {
                    visualScale.Freeze();
                }
                LayoutTransform = visualScale;
            };
        }
    }
}
