/*
 * Provides SafeSet, which signals an AutoResetEvent only when the event and its wait handle exist
 * and the handle is still open; otherwise it logs a warning and returns instead of calling Set.
 */
using GateKeeper.Common;
using System.Threading;

namespace GateKeeper.BLE.TI
{
    public static class WaitHandleExtensions
    {
        public static void SafeSet(this AutoResetEvent ev)
        {
            if(ev == null)
            {
                LogHelper.Warn("SafeSet: event is null");
                return;
            }

            if (ev.SafeWaitHandle == null)
            {
                LogHelper.Warn("SafeSet: SafeWaitHandle is null");
                return;
            }

            if(ev.SafeWaitHandle.IsClosed)
            {
                LogHelper.Warn("SafeSet: handle is closed");
                return;
            }

            ev.Set();
        }
    }
}
