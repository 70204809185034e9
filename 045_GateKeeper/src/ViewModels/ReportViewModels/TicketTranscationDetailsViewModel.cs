using System;

namespace GateKeeper.ViewModels.ReportViewModels
{
    /// <summary>One stay in a lounge, for the passenger reports.</summary>
    public class TicketTranscationDetailsViewModel
    {
        public string PassengerName { get; set; }
        public string TicketNumber { get; set; }
        public string FlightNumber { get; set; }
        public DateTime CreatedDate { get; set; }
        public int ExpireLimitInHours { get; set; }
        public string LoungeName { get; set; }
        public DateTime EntryTime { get; set; }
        public DateTime? ExitTime { get; set; }

        /// <summary>Time inside: up to the exit, or up to now while the passenger is still in.</summary>
        public TimeSpan TimeSpent => (ExitTime ?? DateTime.Now) - EntryTime;
    }
}
