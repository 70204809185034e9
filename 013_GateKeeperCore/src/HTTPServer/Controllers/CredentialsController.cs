/*
 * Exposes the signed-in user's stored credentials over HTTP: reading, decrypting, creating,
 * updating and deleting them singly or in bulk, exporting them, sharing them, listing other users
 * and changing a directory password. Every action works on one shared state, Manager.Instance,
 * which holds the current user, the settings, the native encrypt and decrypt helpers, the remote
 * server client and the local secure database. Writes follow a fixed order: in enterprise mode the
 * remote server is called first, and a failure there returns 503 before the in-memory list or the
 * local database is changed; after that the cache is updated, the database is updated, and an
 * event is deposited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using GateKeeper.Common;
using GateKeeper.Core.Util;
using GateKeeper.DBSecure.Models;

namespace GateKeeper.Core.HTTPServer.Controllers
{
    /// <summary>
    /// Each action first checks that a user is loaded and returns 404 if none is, then compares an
    /// optional token with the current user's token. Only a supplied token is checked, and
    /// Guid.Parse throws FormatException on a string that is not a GUID.
    /// </summary>
    public class CredentialsController : ApiController
    {
        /// <summary>
        /// Returns one credential with its password and secret decrypted to plain text. It also
        /// returns a one-time code when the type is Web, Application or Otp and a secret is stored.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> DecryptCredential(string id, string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            // A null token skips this comparison. A token that parses to a different GUID gives
            // 401.
            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            // Starts from local UTC and is replaced by GetInternetTime only for the OTP-capable
            // types, so the code is computed from the network clock when one is used.
            DateTime? internetTime = DateTime.UtcNow;
            // Guid.Parse runs inside the lambda, once for each credential it compares, and it
            // throws on an id that is not a GUID unless the list is empty. The lookup only
            // searches the cached list, never the database.
            var cred = Manager.Instance.CurrentUser.Credentials.FirstOrDefault(x => x.ID == Guid.Parse(id));
            if (cred == null)
            {
                return NotFound();
            }

            // Here the internet time is fetched for these three types even when Secret is null.
            // GetCredential fetches it only when a secret exists.
            if (cred.Type == CredentialType.Web || cred.Type == CredentialType.Application ||
                cred.Type == CredentialType.Otp)
            {
                internetTime = Manager.Instance.GetInternetTime();
            }

            // The anonymous object turns a missing Meta into "" and a missing parent id into "",
            // so clients always receive strings. When no code is generated, OTP is "".
            return Ok(new
            {
                cred.ID,
                cred.Type,
                cred.Username,
                cred.Domain,
                Password = Manager.Instance.Native.Decrypt(cred.PasswordBytes),
                Secret = Manager.Instance.Native.Decrypt(cred.Secret),
                OTP = (cred.Type == CredentialType.Web || cred.Type == CredentialType.Application ||
                       cred.Type == CredentialType.Otp) && cred.Secret != null
                    ? Helpers.GenerateOTP(cred.Secret, internetTime)
                    : "",
                Meta = string.IsNullOrEmpty(cred.Meta) ? "" : (string) cred.Meta,
                ParentCredentialId = cred.ParentCredentialId.HasValue ? cred.ParentCredentialId.Value.ToString() : ""
            });
        }

        /// <summary>
        /// Works like DecryptCredential but returns a Credential object without decrypted password
        /// or secret. Only the current one-time code and the metadata are computed.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetCredential(string id, string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            DateTime? internetTime = DateTime.UtcNow;
            var cred = Manager.Instance.CurrentUser.Credentials.FirstOrDefault(x => x.ID == Guid.Parse(id));
            if (cred == null)
            {
                return NotFound();
            }

            // The network time is requested only when this credential can actually produce a code.
            // That avoids a time lookup for types that have no secret.
            if (cred.Type == CredentialType.Application || cred.Type == CredentialType.Web ||
                cred.Type == CredentialType.Otp)
            {
                if (cred.Secret != null)
                {
                    internetTime = Manager.Instance.GetInternetTime();
                }
            }
            
            // Unlike the other read actions, Meta and ParentCredentialId are copied as they are,
            // so null values stay null in the response.
            return Ok(new Credential
            {
                ID = cred.ID,
                Type = cred.Type,
                Username = cred.Username,
                Domain = cred.Domain,
                OTP = (cred.Type == CredentialType.Web || cred.Type == CredentialType.Application ||
                       cred.Type == CredentialType.Otp) && cred.Secret != null
                    ? Helpers.GenerateOTP(cred.Secret, internetTime): "",
                Meta = cred.Meta,
                ParentCredentialId = cred.ParentCredentialId
            });
        }


        /// <summary>
        /// Lists every cached credential with no decrypted fields. One shared time value is used to
        /// generate all of the one-time codes.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetAllCredentials(string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            DateTime? internetTime = DateTime.UtcNow;
            var credentialsList = Manager.Instance.CurrentUser.Credentials;

            // One Any check decides whether to make a single GetInternetTime call for the whole
            // list, instead of one call per credential. If no credential can produce a code, the
            // local UTC time stays unused.
            if (credentialsList.Any(x => (x.Type == CredentialType.Application || x.Type == CredentialType.Web ||
                                          x.Type == CredentialType.Otp) && x.Secret != null))
            {
                internetTime = Manager.Instance.GetInternetTime();
            }

            // Select is lazy, so GenerateOTP runs when the result is serialized. All the codes
            // still share the internetTime captured above.
            return Ok(credentialsList.Select(x => new
            {
                x.ID,
                x.Type,
                x.Username,
                x.Domain,
                OTP = (x.Type == CredentialType.Web || x.Type == CredentialType.Application ||
                       x.Type == CredentialType.Otp) && x.Secret != null ? Helpers.GenerateOTP(x.Secret, internetTime) : "",
                Meta = string.IsNullOrEmpty(x.Meta) ? "" : (string) x.Meta,
                ParentCredentialId = x.ParentCredentialId.HasValue ? x.ParentCredentialId.Value.ToString() : ""
            }));
        }

        /// <summary>
        /// Same shape as GetAllCredentials, but filtered to the Application type. Here the OTP rule
        /// only needs a non-null Secret, because the type is already known.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetApplicationCredentials(string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            DateTime? internetTime = DateTime.UtcNow;
            // applications is a lazy query over the cached list, so the Any call and the Select
            // below each enumerate the list again.
            var applications = Manager.Instance.CurrentUser.Credentials.Where(x => x.Type == CredentialType.Application);

            if (applications.Any(x => x.Secret != null))
            {
                internetTime = Manager.Instance.GetInternetTime();
            }

            return Ok(applications.Select(x => new
            {
                x.ID,
                x.Type,
                x.Username,
                x.Domain,
                OTP = x.Secret != null ? Helpers.GenerateOTP(x.Secret, internetTime) : "",
                Meta = string.IsNullOrEmpty(x.Meta) ? "" : (string) x.Meta,
                ParentCredentialId = x.ParentCredentialId.HasValue ? x.ParentCredentialId.Value.ToString() : ""
            }));
        }


        /// <summary>
        /// Deletes one credential. The order is remote server (enterprise only), then the in-memory
        /// list, then the local database row, then an event.
        /// </summary>
        [HttpDelete]
        public async Task<IHttpActionResult> DeleteCredential(string id, string computerName = null,
            string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            var credId = Guid.Parse(id);

            // The credential must exist in the cache. A credential that is only in the database
            // cannot be deleted through this action.
            var credFromCache = Manager.Instance.CurrentUser.Credentials.FirstOrDefault(x => x.ID == credId);
            if (credFromCache == null)
            {
                return NotFound();
            }

            // In enterprise mode the server must confirm the delete first. On failure the action
            // returns 503 with the cache and the database unchanged.
            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                var success = await Manager.Instance.Server.DeleteCredential(Manager.Instance.CurrentUser.UserID,
                    credFromCache.ID);
                if (!success)
                {
                    return StatusCode(HttpStatusCode.ServiceUnavailable);
                }
            }

            Manager.Instance.CurrentUser.Credentials.Remove(credFromCache);
            // The database lookup is scoped by both the credential id and the user id. A missing
            // row is skipped silently, because the cache removal has already happened.
            var user = await Manager.Instance.DBAccessSecure.GetCredentialAsync(x =>
                x.ID == credId && x.UserID == Manager.Instance.CurrentUser.UserID);
            if (user != null)
            {
                await Manager.Instance.DBAccessSecure.DeleteCredentialAsync(user);
            }

            // Without a computerName a local event carrying the credential id is deposited. With
            // one, a remote event is deposited that carries only the computer name.
            if (computerName == null)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.CredentialDeleted, credFromCache.ID);
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent(EventType.CredentialDeleted, computerName);
            }

            return Ok();
        }

        /// <summary>
        /// Replaces the type, user, domain, password, secret and meta of an existing credential.
        /// When dto.Validate is set, the new user, domain and password must first pass a native
        /// validation.
        /// </summary>
        [HttpPut]
        public async Task<IHttpActionResult> UpdateCredential([FromBody] UpdateCredentialDto dto,
            string computerName = null, string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            // Validation runs before the cache lookup. So a set of credentials that fails
            // validation gives 401 even when the id does not exist.
            if (dto.Validate &&
                !Manager.Instance.Native.ValidateCredential(dto.Username, dto.Domain, dto.Password))
                return StatusCode(HttpStatusCode.Unauthorized);

            var credFromCache =
                Manager.Instance.CurrentUser.Credentials.FirstOrDefault(x => x.ID == dto.ID);
            if (credFromCache == null)
            {
                return NotFound();
            }

            // A credential with a ParentCredentialId has been shared to this user by someone else
            // and is read-only here. Such a credential gets 400.
            if (credFromCache.ParentCredentialId.HasValue)
            {
                return BadRequest("Cannot update a shared password");
            }

            // temp is built only to carry the new, encrypted values. The password and the secret
            // are encrypted once and the same bytes go to the server, the cache and the database.
            // An empty dto.Meta keeps the old Meta, so metadata cannot be cleared through this
            // action.
            var temp = new GKCredential
            {
                ID = credFromCache.ID,
                Type = dto.Type,
                Username = dto.Username,
                Domain = dto.Domain,
                Password = Manager.Instance.Native.Encrypt(dto.Password),
                Secret = Manager.Instance.Native.Encrypt(dto.Data),
                Meta = string.IsNullOrEmpty(dto.Meta) ? credFromCache.Meta : dto.Meta
            };

            // The server update must succeed before any local copy changes. On 503 the old values
            // remain in both the cache and the database.
            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                var success = await Manager.Instance.Server.PutCredential(Manager.Instance.CurrentUser.UserID, temp);
                if (!success)
                {
                    return StatusCode(HttpStatusCode.ServiceUnavailable);
                }
            }

            // The cached object is changed in place, so other holders of this Credential instance
            // see the new values at once.
            credFromCache.Type = temp.Type;
            credFromCache.Username = temp.Username;
            credFromCache.Domain = temp.Domain;
            credFromCache.PasswordBytes = temp.Password;
            credFromCache.Secret = temp.Secret;
            credFromCache.Meta = temp.Meta;

            // The same values are mirrored onto the tracked database entity before
            // UpdateCredentialAsync. If no row exists, only the cache and the server hold the
            // change.
            var user = await Manager.Instance.DBAccessSecure.GetCredentialAsync(x =>
                x.ID == temp.ID && x.UserID == Manager.Instance.CurrentUser.UserID);
            if (user != null)
            {
                user.Type = temp.Type;
                user.Username = temp.Username;
                user.Domain = temp.Domain;
                user.Password = temp.Password;
                user.Secret = temp.Secret;
                user.Meta = temp.Meta;
                await Manager.Instance.DBAccessSecure.UpdateCredentialAsync(user);
            }

            // Unlike DeleteCredential, the remote event here carries both the credential id and
            // the computer name.
            if (computerName == null)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.CredentialModified, temp.ID);
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent(EventType.CredentialModified, temp.ID,
                    computerName);
            }

            return Ok();
        }

        /// <summary>
        /// Creates a single credential. When CredentialRegistrationEnabled is off the action
        /// answers 404, the same as when no user is loaded.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> CreateCredential([FromBody] UpdateCredentialDto dto,
            string computerName = null, string token = null)
        {
            if (Manager.Instance.CurrentUser == null || !Manager.Instance.CurrentSettings.CredentialRegistrationEnabled)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            if (dto.Validate &&
                !Manager.Instance.Native.ValidateCredential(dto.Username, dto.Domain, dto.Password))
                return StatusCode(HttpStatusCode.Unauthorized);

            // No ID is assigned here, so cred.ID is whatever the GKCredential object itself
            // provides. That one value is sent to the server, stored in the cache and deposited in
            // the event. An empty Meta is stored as null, not as "".
            var cred = new GKCredential
            {
                Type = dto.Type,
                Username = dto.Username,
                Domain = dto.Domain,
                Password = Manager.Instance.Native.Encrypt(dto.Password),
                Secret = Manager.Instance.Native.Encrypt(dto.Data),
                Meta = string.IsNullOrEmpty(dto.Meta) ? null : dto.Meta
            };

            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                var success = await Manager.Instance.Server.PutCredential(Manager.Instance.CurrentUser.UserID, cred);
                if (!success)
                {
                    return StatusCode(HttpStatusCode.ServiceUnavailable);
                }
            }

            // The cache entry is added before the database save. The cached copy has no
            // ParentCredentialId, which marks it as owned by this user.
            Manager.Instance.CurrentUser.Credentials.Add(new Credential
            {
                ID = cred.ID,
                Type = cred.Type,
                Username = cred.Username,
                PasswordBytes = cred.Password,
                Secret = cred.Secret,
                Meta = cred.Meta,
                Domain = cred.Domain
            });

            // The user is loaded with tracking on and without its existing credentials, so adding
            // to user.Credentials and calling UpdateUserAsync inserts only the new one.
            var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x =>
                    x.ID == Manager.Instance.CurrentUser.UserID,
                includeCredentials: false, noTracking: false);

            if (user != null)
            {
                // What gets stored locally depends on the mode. In enterprise online mode only the
                // Domain, AzureAD, WindowsLocal and MacLocal types are written to the local
                // database. In enterprise offline mode and outside enterprise mode every type is
                // written.
                if (Manager.Instance.CurrentSettings.IsEnterprise)
                {
                    if (Manager.Instance.IsOnlineMode)
                    {
                        if (cred.Type == CredentialType.Domain || cred.Type == CredentialType.AzureAD ||
                            cred.Type == CredentialType.WindowsLocal || cred.Type == CredentialType.MacLocal)
                        {
                            user.Credentials.Add(cred);
                            await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);
                        }
                    }
                    else
                    {
                        user.Credentials.Add(cred);
                        await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);
                    }
                }
                else
                {
                    user.Credentials.Add(cred);
                    await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);
                }
            }

            // With no computerName the event is local. With one, the event is deposited as remote
            // and carries both the id and the computer name.
            if (computerName == null)
            {
                Manager.Instance.DepositEventManager.DepositEvent(EventType.CredentialAdded, cred.ID);
            }
            else
            {
                Manager.Instance.DepositEventManager.DepositRemoteEvent(EventType.CredentialAdded, cred.ID,
                    computerName);
            }

            return Ok();
        }

        /// <summary>
        /// Creates many credentials in one request. Every DTO is encrypted into a queue first, then
        /// the items are sent to the server in batches or one at a time, and the local user is
        /// saved once at the end.
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> CreateCredentialsInBulk([FromBody] List<UpdateCredentialDto> credentialsListDtos,
            string computerName = null, string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            // Unlike CreateCredential, a disabled registration setting gives 401 here instead of
            // 404.
            if (!Manager.Instance.CurrentSettings.CredentialRegistrationEnabled)
            {
                return Unauthorized();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
            
            // A queue is used so the new-server path can take fixed-size batches off the front. An
            // empty request body still reaches the save below.
            var credsToAdd =  new Queue<GKCredential>();

            foreach (UpdateCredentialDto dto in credentialsListDtos)
            {
                credsToAdd.Enqueue(new GKCredential
                {
                    Type = dto.Type,
                    Username = dto.Username,
                    Domain = dto.Domain,
                    Password = Manager.Instance.Native.Encrypt(dto.Password),
                    Secret = Manager.Instance.Native.Encrypt(dto.Data),
                    Meta = string.IsNullOrEmpty(dto.Meta) ? (string)null : dto.Meta
                });
            }


            // Here a missing database user stops the request with 404 before any server call.
            // CreateCredential instead skips only the local save in that case.
            var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x =>
                    x.ID == Manager.Instance.CurrentUser.UserID,
                includeCredentials: false, noTracking: false);

            if (user == null)
            {
                return NotFound();
            }

            if (Manager.Instance.CurrentSettings.IsEnterprise)
            {
                // Check if server version supports bulk credential addition
                var version = await Manager.Instance.Server.GetServerVersion(false);
                // Version compares each part as a number, so a server at 3.10.0 passes this check
                // and one at 3.7.9 does not. A null version, or an older one, uses the
                // per-credential PutCredential loop below.
                if (version != null && version >= new Version("3.8.0"))
                {

                    // The loop ends only when the queue is empty, so each DequeueChunk call has to
                    // remove the items it returns. For example, 120 credentials are sent as
                    // batches of 50, 50 and 20 in three server calls.
                    do
                    {
                        var credsToAddBatch = credsToAdd.DequeueChunk(50).ToList();
                        var success = await Manager.Instance.Server.PostCredentialsInBulk(user.ID, credsToAddBatch);

                        // A failed batch returns 503 right away. Earlier batches remain on the
                        // server and in the cache, but UpdateUserAsync runs only after every batch
                        // has succeeded.
                        if (!success)
                        {
                            return StatusCode(HttpStatusCode.ServiceUnavailable);
                        }

                        foreach (var cred in credsToAddBatch)
                        {
                            Manager.Instance.CurrentUser.Credentials.Add(new Credential
                            {
                                ID = cred.ID,
                                Type = cred.Type,
                                Username = cred.Username,
                                Domain = cred.Domain,
                                PasswordBytes = cred.Password,
                                Secret = cred.Secret,
                                Meta = cred.Meta
                            });

                            // Applies the same online-mode type filter as CreateCredential to each
                            // credential in the batch, while the cache always receives every
                            // credential.
                            if (Manager.Instance.IsOnlineMode)
                            {
                                if (cred.Type == CredentialType.Domain || cred.Type == CredentialType.AzureAD ||
                                    cred.Type == CredentialType.WindowsLocal || cred.Type == CredentialType.MacLocal)
                                {
                                    user.Credentials.Add(cred);
                                }
                            }
                            else
                            {
                                user.Credentials.Add(cred);
                            }
                        }
                    } while (credsToAdd.Count > 0);
                }
                else
                {
                    // Here foreach reads the queue without dequeuing it. Each PutCredential must
                    // succeed before that credential is added to the user and to the cache.
                    foreach (GKCredential cred in credsToAdd)
                    {
                        var success = await Manager.Instance.Server.PutCredential(user.ID, cred);

                        if (!success)
                        {
                            return StatusCode(HttpStatusCode.ServiceUnavailable);
                        }

                        if (Manager.Instance.IsOnlineMode)
                        {
                            if (cred.Type == CredentialType.Domain || cred.Type == CredentialType.AzureAD ||
                                cred.Type == CredentialType.WindowsLocal || cred.Type == CredentialType.MacLocal)
                            {
                                user.Credentials.Add(cred);
                            }
                        }
                        else
                        {
                            user.Credentials.Add(cred);
                        }

                        Manager.Instance.CurrentUser.Credentials.Add(new Credential
                        {
                            ID = cred.ID,
                            Type = cred.Type,
                            Username = cred.Username,
                            Domain = cred.Domain,
                            PasswordBytes = cred.Password,
                            Secret = cred.Secret,
                            Meta = cred.Meta
                        });
                    }
                }
            }
            else
            {
                // Outside enterprise mode there is no server call, and every credential goes to
                // both the database user and the cache.
                foreach (GKCredential cred in credsToAdd)
                {
                    user.Credentials.Add(cred);
                    Manager.Instance.CurrentUser.Credentials.Add(new Credential
                    {
                        ID = cred.ID,
                        Type = cred.Type,
                        Username = cred.Username,
                        Domain = cred.Domain,
                        PasswordBytes = cred.Password,
                        Secret = cred.Secret,
                        Meta = cred.Meta
                    });
                }
            }


            // A single save writes all credentials that were added to the tracked user. No event
            // is deposited for bulk creation.
            await Manager.Instance.DBAccessSecure.UpdateUserAsync(user);

            return Ok();
        }


        /// <summary>
        /// Deletes every credential whose id appears in the list and is also in the cache. Ids that
        /// are not cached are ignored, and an exception anywhere in the block returns 500.
        /// </summary>
        [HttpPut]
        public async Task<IHttpActionResult> DeleteCredentialsInBulk([FromBody] LocalServerDto.GuidListDto credentialIdList,
            string computerName = null, string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            try
            {


                // Only ids present in the cache are kept. A list in which none match returns 404
                // before any server or database call.
                var credsFromCache = Manager.Instance.CurrentUser.Credentials
                    .Where(y => credentialIdList.Ids.Contains(y.ID))
                    .ToList();

                if (credsFromCache.Count == 0)
                {
                    return NotFound();
                }

                var credIdsToDelete = credsFromCache.Select(x => x.ID).ToList();

                if (Manager.Instance.CurrentSettings.IsEnterprise)
                {
                    // deleteResults records only the ids the server confirmed. Later steps delete
                    // from the database and the cache only those keys.
                    Dictionary<Guid, bool> deleteResults = new Dictionary<Guid, bool>();

                    var version = await Manager.Instance.Server.GetServerVersion(false);
                    // Uses the same 3.8.0 threshold as bulk creation. Newer servers get a single
                    // bulk call, and older or unknown versions get one DeleteCredential call per
                    // id.
                    if (version != null && version >= new Version("3.8.0"))
                    {
                        var success =
                            await Manager.Instance.Server.DeleteCredentialsInBulk(Manager.Instance.CurrentUser.UserID,
                                credIdsToDelete);

                        if (!success)
                        {
                            return StatusCode(HttpStatusCode.ServiceUnavailable);
                        }

                        foreach (Guid credId in credIdsToDelete)
                        {
                            deleteResults.Add(credId, true);
                        }
                    }
                    else
                    {
                        // A failure part way through returns 503. Credentials the server already
                        // removed stay in the cache and the local database until a later request.
                        foreach (Guid credId in credIdsToDelete)
                        {
                            var success =
                                await Manager.Instance.Server.DeleteCredential(Manager.Instance.CurrentUser.UserID,
                                    credId);
                            if (!success)
                            {
                                return StatusCode(HttpStatusCode.ServiceUnavailable);
                            }

                            deleteResults.Add(credId, true);
                        }
                    }


                    // The user is loaded with its credentials included, so the matching entities
                    // can be selected and passed to DeleteCredentialsAsync.
                    var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x =>
                        x.ID == Manager.Instance.CurrentUser.UserID,
                        includeCredentials: true, noTracking: false);


                    if (user != null)
                    {
                        var toDelete = user.Credentials
                            .Where(y => deleteResults.Keys.Contains(y.ID))
                            .ToList();

                        await Manager.Instance.DBAccessSecure.DeleteCredentialsAsync(toDelete);
                    }

                    foreach (var deleteResult in deleteResults)
                    {
                        var credFromCache = credsFromCache.FirstOrDefault(x => x.ID == deleteResult.Key);
                        Manager.Instance.CurrentUser.Credentials.Remove(credFromCache);
                    }
                }
                else
                {
                    // Outside enterprise mode no server is involved, and the cached id list drives
                    // the database delete directly.
                    var user = await Manager.Instance.DBAccessSecure.GetUserAsync(x =>
                        x.ID == Manager.Instance.CurrentUser.UserID,
                        includeCredentials: true, noTracking: false);


                    if (user != null)
                    {
                        var toDelete = user.Credentials
                            .Where(y => credIdsToDelete.Contains(y.ID))
                            .ToList();

                        await Manager.Instance.DBAccessSecure.DeleteCredentialsAsync(toDelete);
                    }

                    foreach (var credFromCache in credsFromCache)
                    {
                        Manager.Instance.CurrentUser.Credentials.Remove(credFromCache);
                    }
                }

                // The local event here carries no credential id, because several credentials may
                // have gone.
                if (computerName == null)
                {
                    Manager.Instance.DepositEventManager.DepositEvent(EventType.CredentialDeleted);
                }
                else
                {
                    Manager.Instance.DepositEventManager.DepositRemoteEvent(EventType.CredentialDeleted, computerName);
                }
            }
            catch (Exception ex)
            {
                return InternalServerError();
            }

            return Ok();
        }

        /// <summary>
        /// Returns every cached credential with its password and secret decrypted, after a PIN or
        /// OTP code has been verified. The list uses the same UpdateCredentialDto shape that the
        /// create actions accept.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> ExportCredentialsInBulk(string pin, string token = null)
        {
            // An empty or null PIN is rejected before VerifyPinOrOtpCode is called.
            if (string.IsNullOrEmpty(pin))
                return Unauthorized();

            if(!Manager.Instance.VerifyPinOrOtpCode(pin))
                return Unauthorized();

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            // An empty cache gives 404 instead of an empty list.
            var credsFromCache = Manager.Instance.CurrentUser.Credentials;
            if (credsFromCache.Count == 0)
            {
                return  NotFound();
            }

            try
            {
                List<UpdateCredentialDto> dtos = new List<UpdateCredentialDto>();
                foreach (Credential cred in credsFromCache)
                {
                    // A null password or secret is exported as "", and the Meta value is likewise
                    // turned to "". Any decryption error returns 400 for the whole export rather
                    // than a partial list.
                    dtos.Add(new UpdateCredentialDto()
                    {
                        Type = cred.Type,
                        Domain = cred.Domain,
                        Username = cred.Username,
                        Password = cred.PasswordBytes == null
                            ? ""
                            : Manager.Instance.Native.Decrypt(cred.PasswordBytes),
                        Data = cred.Secret == null ? "" : Manager.Instance.Native.Decrypt(cred.Secret),
                        ID = cred.ID,
                        Meta = string.IsNullOrEmpty(cred.Meta) ? "" : (string)cred.Meta
                    });
                }


                return Ok(dtos);
            }
            catch (Exception ex)
            {
                return BadRequest("Error exporting passwords");
            }
        }

        /// <summary>
        /// Get All Users given the email.
        /// </summary>
        [HttpGet]
        public async Task<IHttpActionResult> GetAllUsers(string email = null, string token = null)
        {
            // The lookup is by email and is done by the remote server, so this action is limited
            // to enterprise mode.
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            if (!Manager.Instance.CurrentSettings.IsEnterprise)
            {
                return BadRequest("Only available for Enterprise");
            }

            try
            {
                // A null email is passed to the server as it is. Any exception from the server
                // call is reported as 503.
                var users = await Manager.Instance.Server.GetUsersByEmail(email);
                var dtoUsersList = new List<object>();
                foreach (var user in users)
                {
                    // The caller is removed from the results, so a user never appears as a sharing
                    // target for themselves.
                    if (user.GatekeeperUserId == Manager.Instance.CurrentUser.UserID)
                    {
                        continue;
                    }

                    // Only the id, name, email and groups of each user are returned, in camel-case
                    // field names.
                    dtoUsersList.Add(new
                    {
                        id = user.GatekeeperUserId,
                        name = user.Name,
                        email = user.Email,
                        groups = user.Groups

                    });
                }

                return Ok(dtoUsersList);
            }
            catch (Exception ex)
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }

        /// <summary>
        /// Share a credential with a user
        /// </summary>
        [HttpPost]
        public async Task<IHttpActionResult> ShareCredential([FromBody] LocalServerDto.GuidListDto userIdList, Guid id,
            string token = null)
        {
            // Sharing happens on the remote server only. No local cache or database entry changes
            // here.
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            if (!Manager.Instance.CurrentSettings.IsEnterprise)
            {
                return BadRequest("Only available for Enterprise");
            }
            
            // If the sender is not sharing with anyone...
            if (userIdList.Ids.Count < 1)
            {
                return BadRequest("No users selected to share with");
            }
            
            // Only credentials in the caller's own cache can be shared.
            Credential cred = Manager.Instance.CurrentUser.Credentials.FirstOrDefault(x => x.ID == id);
            
            // The credential the user is trying to share does not exist.
            if (cred == null)
            {
                return NotFound();
            }
            
            // If the credential is sharedPassword
            if (cred.ParentCredentialId.HasValue)
            {
                return BadRequest("Cannot share a password that is shared with you");
            }

            try
            {
                // The server receives the owner's id, the credential id and all target user ids in
                // one call. A false result or any exception gives 503.
                var success = await Manager.Instance.Server.ShareCredential(
                    Manager.Instance.CurrentUser.UserID,
                    cred.ID,
                    userIdList.Ids);
                if (!success)
                {
                    return StatusCode(HttpStatusCode.ServiceUnavailable);
                }

                return Ok();
            }
            catch (Exception ex)
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }


        /// <summary>
        /// Changes a directory account's password through the native layer, using the username and
        /// domain stored on the cached credential.
        /// </summary>
        [HttpPut]
        public async Task<IHttpActionResult> ChangeADPassword([FromBody] ChangeADCredentialDto dto,
            string computerName = null, string token = null)
        {
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }

            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }

            var credFromCache = Manager.Instance.CurrentUser.Credentials.FirstOrDefault(x => x.ID == dto.ID);
            if (credFromCache == null)
            {
                return NotFound();
            }

            // When the DTO has no old password, the stored encrypted password is decrypted and
            // used as the current one.
            var oldPassword = string.IsNullOrEmpty(dto.OldPassword)
                ? Manager.Instance.Native.Decrypt(credFromCache.PasswordBytes)
                : dto.OldPassword;

            try
            {
                // The result of the native call alone decides the response: true gives 200 and
                // false gives 400. The cached credential and the database are not changed here.
                var result = Manager.Instance.Native.ChangeADPassword(credFromCache.Username, credFromCache.Domain,
                    oldPassword,
                    dto.NewPassword);

                if (result)
                {
                    return Ok();
                }

                return BadRequest("Unable to update password in Active Directory");
            }
            catch (Exception ex)
            {
                // The exception message is sent back to the client as the 400 body.
                return BadRequest(ex.Message);
            }
        }

        /// <summary>
        /// Answers with a fixed description of the endpoints, credential types and fields this
        /// controller supports. It does not check the current user or the token, so it can be
        /// called before sign-in.
        /// </summary>
        [HttpGet]
        public IHttpActionResult Features(string token = null)
        {
            var features = new List<CredentialFeature>()
            {
                new CredentialFeature
                {
                    // Each Value is a comma-separated list in one string, so clients have to split
                    // it themselves.
                    Key = "Endpoint",
                    Value = "CreateCredentialsInBulk, DeleteCredentialsInBulk, ExportCredentials"
                },
                new CredentialFeature
                {
                    Key = "CredentialType",
                    Value =
                        "Web, Otp, Domain, AzureAD, WinLocal, MacLocal, Application, SecureNotes, BankAccount, CreditCard, Form"
                },
                new CredentialFeature
                {
                    Key = "Fields",
                    Value =
                        "Type, Username, Domain, Password, Data, Meta"
                },
            };

            // The list is rebuilt on every call and depends on no state.
            return Ok(features);
        }
    }
}
