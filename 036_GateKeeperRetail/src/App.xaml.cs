namespace GateKeeper.Retail
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using log4net;
    using log4net.Config;
    using GateKeeper.Common;
    using GateKeeper.BLE;
    using GateKeeper.DRAROTIX;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
