using GateKeeper.Common;

namespace GateKeeper.SwitchUser.Windows
{
    /// <summary>
    /// One user button: its text (bound as Name) and the nearby user that a click switches to.
    /// </summary>
    public class ViewData
    {
        public ViewData(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public NearbyUser User { get; set; }
    }
}
