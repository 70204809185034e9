/*
 * Wraps a settings result, fetched or pushed, for DataProvider's OnSettingsDataReceived event.
 */
using System;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public sealed class SettingsDataReceivedEventArgs : EventArgs
{
    public Result<Settings> SettingsResult { get; }


    public SettingsDataReceivedEventArgs(Result<Settings> settingsResult)
    {
        SettingsResult = settingsResult;
    }
}
