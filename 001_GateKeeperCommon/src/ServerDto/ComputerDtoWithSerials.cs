using System;
using System.Collections.Generic;

namespace GateKeeper.Common.ServerDto
{
    /// <summary>
    /// This computer's record on the hub: its settings, the users allowed on it with each user's
    /// serial, the kiosk credential, and the update and licence fields. Nullable fields are left
    /// null by the hub when it has nothing to say.
    /// </summary>
    public class ComputerDtoWithSerials
    {
        public int SerialNumber { get; set; }
        public bool HasBulkUserEnabled { get; set; }
        public List<SettingDto> Settings { get; set; }
        public List<UserSerialDto> Users { get; set; }

        public string Username { get; set; }
        public string Domain { get; set; }
        public string Password { get; set; }
        public string Location { get; set; }

        public string TargetVersion { get; set; }
        public string TargetVersionURL { get; set; }
        public string Checksum { get; set; }
        public DateTime SoftwareUpdateTriggerTime { get; set; }

        public bool? ClearAccessLock { get; set; }
        public DateTime? LicenseExpiration { get; set; }
    }

    /// <summary>
    /// A user allowed on the computer and the serial of the hub's copy of that user.
    /// </summary>
    public class UserSerialDto
    {
        public Guid UserId { get; set; }
        public int SerialNumber { get; set; }
    }

    /// <summary>
    /// One setting: SettingDefinition holds a SettingDefEnum value, SettingValue its text.
    /// </summary>
    public class SettingDto
    {
        public int SettingDefinition { get; set; }
        public string SettingName { get; set; }
        public string SettingValue { get; set; }
        public bool IsPolicy { get; set; }
    }
}
