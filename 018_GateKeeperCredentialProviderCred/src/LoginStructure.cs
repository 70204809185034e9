/*
 * Holds a page's login outcome; a non-null NextPage makes GetSerialization switch to that page
 * instead of packing credentials.
 */
using GateKeeper.CredentialProviderCommon.Windows.Models;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    public class LoginStructure:LoginStructureBase
    {
        /// <summary>
        /// New page to load
        /// </summary>
        public CredentialPage NextPage { get; set; }

        public LoginStructure() 
        {
        }
    }
}
