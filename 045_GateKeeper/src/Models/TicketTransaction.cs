using System;
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace GateKeeper.Models
{
    /// <summary>One stay of a ticket in its lounge: made at entry, closed by ExitTime.</summary>
    public class TicketTransaction : BaseEntity
    {
        public int TicketId { get; set; }

        // Left out of JSON: the ticket already lists its transactions.
        [ForeignKey(nameof(TicketId))]
        [JsonIgnore]
        public virtual Ticket Ticket { get; set; }

        public DateTime EntryTime { get; set; } = DateTime.Now;

        public DateTime? ExitTime { get; set; }
    }
}
