/*
 * Carries a credentials result, fetched or pushed and successful or not, to handlers of
 * DataProvider's OnCredentialsDataReceived.
 */
using System;
using System.Collections.Generic;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class CredentialsDataReceivedEventArgs : EventArgs
{
    public Result<List<Credential>> CredentialsResult { get; }

    public CredentialsDataReceivedEventArgs(Result<List<Credential>> credentialsResult)
    {
        CredentialsResult = credentialsResult;
    }
}
