using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GateKeeper.Models
{
    public class User : BaseEntity
    {
        /// <summary>
        /// The name is unique and at most 50 characters, so two users cannot share one.
        /// </summary>
        [Required]
        [StringLength(50)]
        [Index(IsUnique = true)]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }

        public bool IsAdmin { get; set; }
    }
}
