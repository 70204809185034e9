// Stand-in for the Okta authentication SDK (not served): only the members that the callers use.
// Each options class gives the JSON body that its authn call sends.
namespace Okta.Auth.Sdk
{
    public class AuthenticateOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public bool MultiOptionalFactorEnroll { get; set; }
        public bool WarnBeforePasswordExpired { get; set; }

        internal object Body => new
        {
            username = Username,
            password = Password,
            options = new { multiOptionalFactorEnroll = MultiOptionalFactorEnroll, warnBeforePasswordExpired = WarnBeforePasswordExpired },
        };
    }

    public class ChangePasswordOptions
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
        public string StateToken { get; set; }

        internal object Body => new { stateToken = StateToken, oldPassword = OldPassword, newPassword = NewPassword };
    }

    /// <summary>
    /// Verifies one factor of the transaction; RememberDevice goes in the query.
    /// </summary>
    public abstract class VerifyFactorOptions
    {
        public string FactorId { get; set; }
        public string StateToken { get; set; }
        public bool RememberDevice { get; set; }

        internal abstract object Body { get; }
    }

    public class VerifyTotpFactorOptions : VerifyFactorOptions
    {
        public string PassCode { get; set; }

        internal override object Body => new { stateToken = StateToken, passCode = PassCode };
    }

    public class VerifySmsFactorOptions : VerifyTotpFactorOptions
    {
    }

    public class VerifyCallFactorOptions : VerifyTotpFactorOptions
    {
    }

    public class VerifySecurityQuestionFactorOptions : VerifyFactorOptions
    {
        public string Answer { get; set; }

        internal override object Body => new { stateToken = StateToken, answer = Answer };
    }

    public abstract class EnrollFactorOptions
    {
        public string StateToken { get; set; }
        public string Provider { get; set; }

        internal abstract object Body { get; }
    }

    public class EnrollTotpFactorOptions : EnrollFactorOptions
    {
        internal override object Body => new { stateToken = StateToken, factorType = FactorType.TokenSoftwareTotp, provider = Provider };
    }

    /// <summary>
    /// Enrolls a security question; the question's text is shown to the user and not sent.
    /// </summary>
    public class EnrollSecurityQuestionFactorOptions : EnrollFactorOptions
    {
        public string Question { get; set; }
        public string QuestionText { get; set; }
        public string Answer { get; set; }

        internal override object Body => new { stateToken = StateToken, factorType = FactorType.Question, provider = Provider, profile = new { question = Question, answer = Answer } };
    }

    public class ActivateFactorOptions
    {
        public string FactorId { get; set; }
        public string StateToken { get; set; }
        public string PassCode { get; set; }

        internal object Body => new { stateToken = StateToken, passCode = PassCode };
    }
}
