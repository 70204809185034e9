/*
 * Validates a Device only by requiring a SerialNumber; null, empty and whitespace-only values
 * fail.
 */
using FluentValidation;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows.Validators
{
    public class DeviceValidator : AbstractValidator<Device>
    {
        public DeviceValidator()
        {
            RuleFor(x => x.SerialNumber).NotEmpty().WithMessage("Serial number cannot be empty");
        }
    }
}
