/*
 * Rejects a device whose serial number is null, empty or only whitespace, as FluentValidation's
 * NotEmpty treats all three as empty.
 */
using FluentValidation;
using GateKeeper.Common;

namespace GateKeeper.Client.Windows.Validators
{
    /// <summary>
    /// Validates a device.
    /// </summary>
    public class DeviceValidator : AbstractValidator<Device>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DeviceValidator()
        {
            RuleFor(x => x.SerialNumber).NotEmpty().WithMessage("Serial number cannot be empty");
        }
    }
}
