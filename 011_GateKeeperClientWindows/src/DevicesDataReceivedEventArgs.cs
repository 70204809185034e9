/*
 * Wraps a devices result, fetched or pushed, for DataProvider's OnDevicesDataReceived, failed
 * results included.
 */
using System;
using System.Collections.Generic;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class DevicesDataReceivedEventArgs : EventArgs
{
    public Result<List<Device>> DevicesResult { get; }


    public DevicesDataReceivedEventArgs(Result<List<Device>> devicesResult)
    {
        DevicesResult = devicesResult;
    }
}
