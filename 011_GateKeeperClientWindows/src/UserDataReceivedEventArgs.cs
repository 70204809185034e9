/*
 * Wraps the user result that both the initial fetch and pushed user updates pass to
 * OnUserDataReceived.
 */
using System;

namespace GateKeeper.Client.Windows;

using GateKeeper.Common;

public sealed class UserDataReceivedEventArgs : EventArgs
{
    public Result<ConnectedUser> UserResult { get; }


    public UserDataReceivedEventArgs(Result<ConnectedUser> userResult)
    {
        UserResult = userResult;
    }
}
