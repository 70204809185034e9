/*
 * Checks a credential with three separate FluentValidation rules: the type must be a defined enum
 * value, the domain field must be filled for the types that need one, and the username must not be
 * empty. CascadeMode.Stop only ends the chain inside one rule, so all three rules still run and
 * their failures add up.
 */
using FluentValidation;
using GateKeeper.Common;
using System;

namespace GateKeeper.Client.Windows.Validators
{
    /// <summary>
    /// Validates a combined credential.
    /// </summary>
    public class CredentialValidator : AbstractValidator<Credential>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CredentialValidator()
        {
            RuleFor(x => x.Type).Cascade(CascadeMode.Stop).IsInEnum().WithMessage("Invalid password type");
            // The rule targets the whole credential because whether Domain is required depends on
            // Type. For example, Website with a null or empty Domain adds "Enter url of the
            // website". Types not tested below, or an out-of-range type, get no domain check here.
            RuleFor(x => x).Cascade(CascadeMode.Stop).Custom((credential, ctx) => CredentialDomainValidation(credential, ctx));
            RuleFor(x => x.Username).Cascade(CascadeMode.Stop).NotEmpty().WithMessage("Enter username");
        }

        private void CredentialDomainValidation(Credential credential, ValidationContext<Common.Credential> ctx)
        {
            if (credential.Type == CredentialType.LocalDomain && string.IsNullOrEmpty(credential.Domain))            
            {
                ctx.AddFailure("Enter fully qualified domain name");
            }
            if (credential.Type == CredentialType.AzureADDomain && string.IsNullOrEmpty(credential.Domain))
            {
                ctx.AddFailure("Enter Entra ID/Azure AD domain");
            }
            if (credential.Type == CredentialType.Website && string.IsNullOrEmpty(credential.Domain))
            {
                ctx.AddFailure("Enter url of the website");
            }
            // Both remote Windows types share one check and one message.
            if ((credential.Type == CredentialType.RemoteLocalWindows || credential.Type == CredentialType.RemoteWindows) )
            {
                if (string.IsNullOrEmpty(credential.Domain))
                {
                    ctx.AddFailure("Enter computer name (uppercase)");
                }
            }
            if(credential.Type == CredentialType.Application && string.IsNullOrEmpty(credential.Domain))
            {
                ctx.AddFailure("Enter process name including the extension type");
            }
        }
    }
}
