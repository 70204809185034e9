using System;

namespace GateKeeper.API
{
    /// <summary>
    /// A lock or unlock made by the service, and the user it was made for.
    /// </summary>
    public class LockUnlockEventArgs
    {
        public DateTime Time { get; set; }
        public UserInfo User { get; set; }
    }

    /// <summary>
    /// A key's proximity decision changed.
    /// </summary>
    public class DecisionChangedArgs
    {
        public DateTime Time { get; set; }
        public string DeviceAddress { get; set; }
        public DecisionType NewDecision { get; set; }
    }

    /// <summary>
    /// A decision arrived for the connected user.
    /// </summary>
    public class DecisionArrivedArgs
    {
        public DateTime Time { get; set; }
        public DecisionType Decision { get; set; }
    }

    /// <summary>
    /// A user's remote session connected or disconnected.
    /// </summary>
    public class UserSessionEvent
    {
        public DateTime Time { get; set; }
        public UserSessionEventType Type { get; set; }
    }
}
