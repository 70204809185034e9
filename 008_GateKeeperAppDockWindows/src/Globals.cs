/*
 * Holds app-wide shared state: a filter list and user settings, empty and defaulted until
 * something assigns them.
 */
using System.Collections.Generic;

namespace GateKeeper.AppDock.Windows
{
    public static class Globals
    {
        public static List<GKAppFilter> GKAppFilters = new List<GKAppFilter>();
        public static Settings GlobalSettings = new Settings();
    }
}
