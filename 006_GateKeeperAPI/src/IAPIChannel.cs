using System;
using System.Collections.Generic;

namespace GateKeeper.API
{
    /// <summary>
    /// Enforces a standard interface implementation for all GateKeeper API
    /// </summary>
    /// <remarks>
    /// GateKeeper Clients must use this interface to request external services
    /// </remarks>
    public interface IAPIChannel : IDisposable
    {
        /// <summary>
        /// Gets or sets the interval between successive poll requests
        /// </summary>
        int PollInterval { get; set; }
        /// <summary>
        /// A callback to the <see cref="LockDelegate"/> method
        /// </summary>
        LockDelegate OnLock { get; set; }
        /// <summary>
        /// A callback to the <see cref="UnlockDelegate"/> method
        /// </summary>
        UnlockDelegate OnUnlock { get; set; }
        /// <summary>
        /// A callback to the <see cref="DecisionChangedDelegate"/> event
        /// </summary>
        DecisionChangedDelegate OnDecisionChanged { get; set; }
        /// <summary>
        /// A callback to the <see cref="DecisionArrivedDelegate"/> event
        /// </summary>
        DecisionArrivedDelegate OnDecisionArrived { get; set; }
        /// <summary>
        /// Indicates whether the client is connected and recognized by GateKeeper
        /// </summary>
        /// <remarks>
        /// The physical presence of a nearby authenticator does not mean the service and client are connected.
        /// </remarks>
        bool ServiceConnected { get; }
        /// <summary>
        /// Gets the <see cref="UserInfo"/> of the current connected user session
        /// </summary>
        /// <remarks>
        /// This property returns null if <see cref="ServiceConnected"/> is false
        /// </remarks>
        UserInfo ConnectedUser { get; }
        /// <summary>
        /// A list of nearby users whose sessions have been locked/unlocked
        /// </summary>
        List<UserInfo> NearbyUsers { get; }
        /// <summary>
        /// A log of all Decision-changed events received by the client
        /// </summary>
        List<DecisionChangedArgs> DecisionChangedEvents { get; }
        /// <summary>
        /// A log of all Decision-arrived events received by the client
        /// </summary>
        List<DecisionArrivedArgs> DecisionArrivedEvents { get; }
        /// <summary>
        /// A collection containing all events that occurred when clients requested a lock decision from the service
        /// </summary>
        List<LockUnlockEventArgs> LockEvents { get; }
        /// <summary>
        /// A collection containing all events that occurred when clients requested an unlock decision from the service
        /// </summary>
        List<LockUnlockEventArgs> UnlockEvents { get; }
        /// <summary>
        /// Request a nearby service to handle all incoming client connections
        /// </summary>
        /// <returns>True if the connection is established successfully</returns>
        bool ConnectAPI();
    }
}
