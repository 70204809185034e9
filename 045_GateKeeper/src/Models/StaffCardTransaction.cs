using System.ComponentModel.DataAnnotations.Schema;

namespace GateKeeper.Models
{
    /// <summary>A staff card read at a lounge's reader.</summary>
    public class StaffCardTransaction : BaseEntity
    {
        public int StaffCardId { get; set; }

        [ForeignKey(nameof(StaffCardId))]
        public virtual StaffCard StaffCard { get; set; }

        public int LoungeId { get; set; }

        [ForeignKey(nameof(LoungeId))]
        public virtual Lounge Lounge { get; set; }

        public int AdultNumbers { get; set; }

        public int ChildNumbers { get; set; }

        /// <summary>A <see cref="CardDeviceLocationTypes"/> value: the reader that read the card.</summary>
        public int DeviceLocationId { get; set; }
    }
}
