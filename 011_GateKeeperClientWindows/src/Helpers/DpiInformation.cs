using System.Windows;

namespace GateKeeper.Client.Windows.Helpers
{
    /// <summary>
    /// The DPI that WPF lays out at and the monitor's DPI; their ratio is the monitor's scale (96 → 144 gives 1.5).
    /// </summary>
    public class DpiInformation
    {
        private readonly double _wpfDpiX;
        private readonly double _wpfDpiY;

        public DpiInformation(double wpfDpiX, double wpfDpiY)
        {
            _wpfDpiX = wpfDpiX;
            _wpfDpiY = wpfDpiY;
        }

        /// <summary>
        /// Takes the monitor's DPI and returns its scale on each axis.
        /// </summary>
        public Vector UpdateMonitorDpi(uint monitorDpiX, uint monitorDpiY)
        {
            return new Vector(monitorDpiX / _wpfDpiX, monitorDpiY / _wpfDpiY);
        }
    }
}
