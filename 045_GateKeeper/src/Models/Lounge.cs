using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Models
{
    public class Lounge : BaseEntity
    {
        [Required]
        public string LoungeName { get; set; }

        /// <summary>A ticket may leave and come back in while its time limit lasts.</summary>
        public bool AllowGetInAndGetOut { get; set; }
    }
}
