/*
 * FluentValidation rules for a Credential. Type must be a defined enum value, types that name a
 * target require Domain, and Username must not be empty. Rules run in the order declared, and each
 * failure adds its message to the result.
 */
using FluentValidation;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows.Validators
{
    public class CredentialValidator : AbstractValidator<Credential>
    {
        public CredentialValidator()
        {
            RuleFor(x => x.Type).Cascade(CascadeMode.Stop).IsInEnum().WithMessage("Invalid password type");
            // The rule targets the whole object so one custom check can read Type and Domain
            // together.
            RuleFor(x => x).Cascade(CascadeMode.Stop).Custom((x, ctx) => CredentialDomainValidation(x, ctx));
            RuleFor(x => x.Username).Cascade(CascadeMode.Stop).NotEmpty().WithMessage("Enter username");
        }

        /// <summary>
        /// Adds at most one failure, since each branch tests a different Type. Any other type
        /// passes, with or without a Domain.
        /// </summary>
        void CredentialDomainValidation(Credential credential, ValidationContext<Credential> ctx)
        {
            if (credential.Type == CredentialType.ADPassword && string.IsNullOrEmpty(credential.Domain))
            {
                ctx.AddFailure("Enter fully qualified domain name");
            }

            if (credential.Type == CredentialType.WebsitePassword && string.IsNullOrEmpty(credential.Domain))
            {
                ctx.AddFailure("Enter url of the website");
            }

            // Support and VM passwords share one message.
            if (credential.Type == CredentialType.SupportPassword || credential.Type == CredentialType.VMPassword)
            {
                if (string.IsNullOrEmpty(credential.Domain))
                {
                    ctx.AddFailure("Enter computer name (uppercase)");
                }
            }

            if (credential.Type == CredentialType.ApplicationPasword && string.IsNullOrEmpty(credential.Domain))
            {
                ctx.AddFailure("Enter process name including the extension type");
            }
        }
    }
}
