/*
 * Holds a registration outcome: an integer status, recovery code, QR code and message.
 */
namespace GateKeeper.Common
{
    public class RegisterSuccessDto
    {
        public int Status { get; set; }
        public string? RecoveryCode { get; set; }
        public string? QRCode { get; set; }
        public string? Message { get; set; }

    }
}
