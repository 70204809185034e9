/*
 * Defines one filter rule, a value plus its kind, exchanged as JSON; ToString gives e.g. "Value =
 * notepad.exe Type = Blacklist".
 */
namespace GateKeeper.AppDock.Windows
{
    public enum AppFilterType
    {
        Blacklist,
        BlacklistFolder,
        Whitelist
    }

    public class GKAppFilter
    {
        public string Value { get; set; }
        public AppFilterType Type { get; set; }

        public override string ToString()
        {
            return "Value = " + Value + " Type = " + Type.ToString();
        }
    }
}
