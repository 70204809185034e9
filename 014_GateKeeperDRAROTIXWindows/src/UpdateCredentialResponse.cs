using GateKeeper.Common;

namespace GateKeeper.DRAROTIX.Windows
{
    /// <summary>
    /// The outcome of an update that the provider asked for: a credential, a PIN or a sent OTP.
    /// </summary>
    public class UpdateCredentialResponse : UpdateResponse
    {
    }
}
