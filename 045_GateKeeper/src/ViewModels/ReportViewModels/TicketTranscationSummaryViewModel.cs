using System;

namespace GateKeeper.ViewModels.ReportViewModels
{
    /// <summary>One passenger's stays added up, for the passenger summary report.</summary>
    public class TicketTranscationSummaryViewModel
    {
        public string PassengerName { get; set; }
        public int TicketCount { get; set; }
        public int EntryCount { get; set; }
        public TimeSpan TimeSpentTotal { get; set; }
        public TimeSpan TimeSpentAvg { get; set; }
    }
}
