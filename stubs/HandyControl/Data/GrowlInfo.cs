// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System;

namespace HandyControl.Data
{
    public class GrowlInfo
    {
        public string Message { get; set; }
        public string Token { get; set; }
        public bool ShowDateTime { get; set; }
        public bool ShowCloseButton { get; set; }
        public int WaitTime { get; set; }
        public bool StaysOpen { get; set; }
        public string CancelStr { get; set; }
        public string ConfirmStr { get; set; }
        public Func<bool, bool> ActionBeforeClose { get; set; }
    }
}
