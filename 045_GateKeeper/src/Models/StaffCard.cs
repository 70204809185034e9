using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GateKeeper.Models
{
    public class StaffCard : BaseEntity
    {
        [Required]
        public string StaffName { get; set; }

        /// <summary>The card's tag UID, as the reader sends it.</summary>
        [Required]
        public string CardKey { get; set; }

        /// <summary>Comma-separated ids of the lounges the card opens.</summary>
        [StringLength(255)]
        public string SelectedLoungeIDs { get; set; }

        [NotMapped]
        public string[] SelectedIDArray { get; set; }

        /// <summary>The names of those lounges, filled for the card list.</summary>
        [NotMapped]
        public string AccesibleLounges { get; set; }
    }
}
