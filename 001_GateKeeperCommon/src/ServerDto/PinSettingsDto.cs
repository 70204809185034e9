namespace GateKeeper.Common.ServerDto
{
    /// <summary>
    /// The hub's global PIN rules, sent as JSON text in a setting's value; the names are the
    /// hub's camel-case JSON names.
    /// </summary>
    public class PinSettingsDto
    {
        public int pinMinLength { get; set; }
        public int pinLowerCase { get; set; }
        public int pinUpperCase { get; set; }
        public int pinNumbers { get; set; }
        public int pinSpecialCharacters { get; set; }
        public double pinResetDays { get; set; }
        public int maxConsecutiveCharacters { get; set; }
        public string disallowedWords { get; set; }
        public int pinHistory { get; set; }
        /// <summary>
        /// 1 means on; any other value means off.
        /// </summary>
        public int uniquePinsOnly { get; set; }
    }
}
