/*
 * Carries the result of an applications fetch or pushed update, failures included, to handlers of
 * DataProvider's OnApplicationsDataReceived.
 */
using System;
using System.Collections.Generic;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class ApplicationsDataReceivedEventArgs : EventArgs
{
    public Result<List<Applications>> ApplicationsResult { get; }


    public ApplicationsDataReceivedEventArgs(Result<List<Applications>> applicationsResult)
    {
        ApplicationsResult = applicationsResult;
    }
}
