using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace GateKeeper.Models
{
    /// <summary>
    /// The columns every table ends with (the migrations create them as Creation, LastUpdate and IsDeleted). A new row
    /// is stamped with the time it is made.
    /// </summary>
    public abstract class BaseEntity
    {
        [Key]
        public int Id { get; set; }

        [Column("Creation")]
        public DateTime CreatedDate { get; set; } = DateTime.Now;

        [Column("LastUpdate")]
        public DateTime UpdatedDate { get; set; } = DateTime.Now;

        public bool IsDeleted { get; set; }
    }
}
