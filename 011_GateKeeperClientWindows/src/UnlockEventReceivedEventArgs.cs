/*
 * Holds one LockUnlockEvents result in UnlockEventResult; like its lock counterpart, it does not
 * derive from EventArgs.
 */
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public class UnlockEventReceivedEventArgs
{
    public Result<LockUnlockEvents> UnlockEventResult { get; }

    public UnlockEventReceivedEventArgs(Result<LockUnlockEvents> unlockEventResult)
    {
        UnlockEventResult = unlockEventResult;
    }
}
