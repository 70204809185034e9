using System.Windows;
using System.Windows.Controls;

namespace ULabs.Gauge
{
    /// <summary>
    /// A signal gauge: the range that the Dashboard clamps its reading to, shown beside it.
    /// </summary>
    public class GaugeControl : Control
    {
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(nameof(MinValue), typeof(double), typeof(GaugeControl), new PropertyMetadata(0.0));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register(nameof(MaxValue), typeof(double), typeof(GaugeControl), new PropertyMetadata(100.0));

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }
    }
}
