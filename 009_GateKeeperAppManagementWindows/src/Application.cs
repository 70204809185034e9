/*
 * Describes one managed program: process name, launch arguments, and an auto-launch flag
 * defaulting to true.
 */
namespace GateKeeper.AppManagement.Windows
{
    public class Application
    {
        public string Name { get; set; }
        public string Arguments { get; set; }
        public bool AutoLaunch { get; set; } = true;

    }
}
