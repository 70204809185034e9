/*
 * Asynchronous store of cached logons keyed by username and domain. Only adding and matching take
 * a password; marking a logon as used needs just username and domain.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System.Data.Common;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GateKeeper.Core
{
    public interface ICachedLogonManager
    {
        Task<bool> AddOrUpdateCachedLogonAsync(string username, string domain, string password);
        Task<bool> HasMatchingCachedLogonAsync(string username, string domain, string password);
        Task<bool> MarkCachedLogonUsedAsync(string username, string domain);
    }
}
