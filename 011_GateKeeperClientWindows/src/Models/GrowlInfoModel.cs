/*
 * HandyControl growl notification data. The message constructor sets a token and builds a closable
 * notice that shows no timestamp and does not stay open, with Yes and No button labels.
 */
using HandyControl.Data;

namespace GateKeeper.Client.Windows.Models
{
    public class GrowlInfoModel : GrowlInfo
    {
        public GrowlInfoModel()
        {
        }

        public GrowlInfoModel(string message, string token)
        {
            Token = token;
            Message = message;
            ShowDateTime = false;
            ShowCloseButton = true;
            WaitTime = 2;
            StaysOpen = false;
            CancelStr = "No";
            ConfirmStr = "Yes";
        }
    }
}
