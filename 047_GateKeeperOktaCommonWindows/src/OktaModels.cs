namespace GateKeeper.OktaCommon.Windows
{
    /// <summary>
    /// A factor of the sign-in response: one offered for verification (MFA_REQUIRED) or enrollment
    /// (MFA_ENROLL), or the one being activated. FactorType is the wire name, such as
    /// "token:software:totp" or "question".
    /// </summary>
    public class OktaFactor
    {
        public string Id { get; set; }
        public string FactorType { get; set; }
        public string Status { get; set; }
        public string Enrollment { get; set; }
        public OktaFactorProfile Profile { get; set; }
        public OktaFactorEmbeddedInfo _embedded { get; set; }
        public OktaLinks _links { get; set; }
    }

    public class OktaFactorProfile
    {
        public string QuestionText { get; set; }
    }

    public class OktaUserProfile
    {
        public string Login { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    /// <summary>
    /// The activation of a TOTP factor being enrolled: its shared secret and the link to its QR code.
    /// </summary>
    public class Activation
    {
        public string SharedSecret { get; set; }
        public OktaFactorEmbeddedLinks _links { get; set; }
    }

    /// <summary>
    /// The password policy's rules; 0 means no rule.
    /// </summary>
    public class OktaPasswordComplexity
    {
        public int MinLength { get; set; }
        public int MaxLength { get; set; }
        public int MinLowerCase { get; set; }
        public int MinUpperCase { get; set; }
        public int MinNumber { get; set; }
        public int MinSymbol { get; set; }
    }
}
