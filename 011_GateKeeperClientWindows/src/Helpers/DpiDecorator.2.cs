/*
 * WPF decorator that, once loaded, scales its content by the inverse of the saved DisplayScale
 * setting.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace GateKeeper.Client.Windows.Helpers
{
    public class DpiDecorator : Decorator
    {
        public DpiDecorator()
        {
            Loaded += (s, e) =>
            {
                // With DisplayScale 1.25 both axes scale by 0.8, and the default of 1 leaves the
                // size unchanged.
                ScaleTransform dpiTransform = new ScaleTransform(1 / Properties.Settings.Default.DisplayScale, 1 / Properties.Settings.Default.DisplayScale);
                if (dpiTransform.CanFreeze)
                {
                    // Freezing makes the transform read-only.
                    dpiTransform.Freeze();
                }
                LayoutTransform = dpiTransform;
            };
        }
    }
}
