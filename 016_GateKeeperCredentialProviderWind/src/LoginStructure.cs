/*
 * Adds NextPage to the base login result; when OnLogin sets it, GetSerialization switches to that
 * page instead of packing credentials.
 */
using GateKeeper.CredentialProviderCommon.Windows.Enums;
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.CredentialProvider.Windows
{
    public class LoginStructure : LoginStructureBase
    {
        #region Public Properties

        public CredentialPage NextPage { get; set; }

        #endregion
    }
}
