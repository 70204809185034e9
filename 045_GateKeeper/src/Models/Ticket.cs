using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GateKeeper.Models
{
    /// <summary>A boarding pass allowed into one lounge; TicketNumber is flight number + PNR + check-in sequence.</summary>
    public class Ticket : BaseEntity
    {
        public string PassengerName { get; set; }

        [Required]
        [StringLength(20)]
        [Index(IsUnique = true)]
        public string TicketNumber { get; set; }

        [StringLength(20)]
        public string FlightNumber { get; set; }

        public int AccesibleLoungeId { get; set; }

        [ForeignKey(nameof(AccesibleLoungeId))]
        public virtual Lounge AccesibleLounge { get; set; }

        public int ExpireLimitInHours { get; set; }

        public virtual ICollection<TicketTransaction> Transactions { get; set; }

        /// <summary>Hours:minutes since the first entry, filled for the ticket list.</summary>
        [NotMapped]
        public string ElapsedTime { get; set; }
    }
}
