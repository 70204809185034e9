/*
 * Wraps one lock or unlock event result for OnSessionLockEventReceived; it does not derive from
 * EventArgs.
 */
using GateKeeper.Common;

namespace GateKeeper.Client.Windows;

public class LockEventReceivedEventArgs
{
    public Result<LockUnlockEvents> LockEventResult { get; }

    public LockEventReceivedEventArgs(Result<LockUnlockEvents> lockEventResult)
    {
        LockEventResult = lockEventResult;
    }
}
