/*
 * Serves credential requests for the connected user: listing with live OTP codes, decrypting,
 * creating, updating, deleting, sharing, exporting and recording use. Most request handlers take
 * one snapshot of CurrentUser, check the caller's token with Helpers.TokenNullOrValid, and then
 * work on that user's cached Credentials list. Writes follow a fixed order: Hub server first, then
 * the in-memory cache through Manager.Instance.UpdateCurrentUser, then the local secure database,
 * and finally an event deposit. A server refusal returns before any local state changes.
 * Exceptions are logged and turned into a failed Result carrying an HTTP status code, so callers
 * get a Result back instead of an exception.
 */
namespace GateKeeper.Core
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Net;
	using System.Threading.Tasks;
	using Common;
	using DBSecure;
	using DBSecure.Models;
	using Native.Windows;
	using GateKeeper.Cryptography;
	using Util;

	/// <summary>
	/// Stateless apart from the injected context; every collaborator is reached through it, so one
	/// instance follows whatever user and settings the context currently holds.
	/// </summary>
	public class UserCredentialsManager
	{
		/// <summary>
		/// Credential types that the create handlers also store in the local user record when the
		/// app is in online mode; in offline mode every type is stored locally. Other types in
		/// online mode live only on the server and in the in-memory cache.
		/// </summary>
		List<CredentialType> LoginTypeCredentials = new List<CredentialType>() { CredentialType.Web, CredentialType.WinLocal, CredentialType.MacLocal, CredentialType.Domain };
		private readonly IAppContext _context;

		/// <summary>
		/// The context must be non-null; nothing is read from it until a property below is used.
		/// </summary>
		public UserCredentialsManager(IAppContext context){ _context = context; }

		#region Properties

		private SettingsManager SettingsManager => _context.SettingsManager;
		private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;
		private HubAccess.ServerSync Server => _context.Server;
		private DepositEventManager DepositEventManager => _context.DepositEventManager;
		private GKSettings CurrentSettings => _context.CurrentSettings;
		/// <summary>
		/// Null when nobody is connected. Handlers copy it into a local once, so every check and
		/// update in one call works on the same user object.
		/// </summary>
		private ConnectedUser CurrentUser => _context.CurrentUser;

		#endregion

		#region Methods

		#region Private/Internal/Protected

		/// <summary>
		/// Returns true only when a user is connected and the input matches their second factor.
		/// For an OTP user the code is checked against the stored secret. Otherwise the input is
		/// hashed and compared with the PIN hash stored for the user's device, which is loaded
		/// synchronously with AsyncHelper.RunSync. No user, no device or a device without a hash
		/// all give false.
		/// </summary>
		internal bool VerifyPinOrOtpCode(string pinOrOtpCode)
		{
			ConnectedUser cuser = CurrentUser;

			if (cuser == null)
				return false;

			if (cuser.IsOTP)
			{
				return ValidateOTP(cuser.UserID, pinOrOtpCode);
			}

			byte[] pinHash = CommonUtilities.ComputeHash(pinOrOtpCode);
			GKDevice device = AsyncHelper.RunSync(() => DBAccessSecure.GetDeviceAsync(x => x.DeviceID == cuser.DeviceIdentifier));

			if (device == null)
				return false;

			// A null PINHash means no PIN is stored, so every input fails; otherwise the hashes
			// must match byte for byte.
			return device.PINHash != null && device.PINHash.SequenceEqual(pinHash);
		}

		/// <summary>
		/// Loads the user record by ID, decrypts its stored Secret and hands the resulting string
		/// to the string overload. A missing user, a missing secret or any exception from the
		/// lookup or decryption gives false.
		/// </summary>
		internal bool ValidateOTP(Guid userID, string code)
		{
			try
			{
				var user = AsyncHelper.RunSync(() => DBAccessSecure.GetUserAsync(x => x.ID == userID, false));

				if (user != null && user.Secret != null)
				{
					var decryptedSecret = CryptoService.Decrypt(user.Secret);
					return ValidateOTP(decryptedSecret, code);
				}
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Same as the Guid overload, but the encrypted secret is passed in directly instead of
		/// being loaded from the database.
		/// </summary>
		internal bool ValidateOTP(byte[] secret, string code)
		{
			try
			{
				var decryptedSecret = CryptoService.Decrypt(secret);
				return ValidateOTP(decryptedSecret, code);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Checks the code against time from Helpers.GetInternetTime rather than the local clock. A
		/// failure to get the time or to verify the code gives false rather than throwing.
		/// </summary>
		internal bool ValidateOTP(string secret, string code)
		{
			try
			{
				var internetTime = Helpers.GetInternetTime();
				return Helpers.VerifyOTP(code, secret, internetTime);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Lists every cached credential of the connected user as a new Credential that carries no
		/// password and no data, plus a current OTP code for OTP-capable entries. No user gives
		/// 404, a rejected token gives 401, and an empty or null list gives an empty success.
		/// </summary>
		internal Task<Result<List<Credential>>> ReqHandler_GetCredentials(string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result<List<Credential>>.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result<List<Credential>>.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				// Fallback time, used only when no credential needs a code, so the network time
				// lookup is skipped in that case.
				DateTime internetTime = DateTime.UtcNow; // Default UTC time
				List<Credential> credentials = cuser.Credentials;

				if (credentials == null || credentials.Count == 0)
					return Task.FromResult(Result<List<Credential>>.Success(new List<Credential>()));

				// Works on a copied list so the projection runs over a fixed set of entries.
				var list = credentials.ToList();
				// Only fetch internet time if any OTP-capable credential has a Secret
				if (list.Any(x => (x.Type == CredentialType.Application || x.Type == CredentialType.Otp || x.Type == CredentialType.ThirdPartyToken) && x.Secret != null))
				{
					internetTime = Helpers.GetInternetTime();
				}

				// Password and Data stay unset. OTP is "" for other types or a missing secret; for
				// example, a Web entry gets "" while an Otp entry with a Secret gets a code for
				// internetTime. Null or empty Meta becomes "".
				return Task.FromResult(Result<List<Credential>>.Success(list
					.Select(x => new Credential
					{
						ID = x.ID,
						Type = x.Type,
						Username = x.Username,
						Domain = x.Domain,
						OTP = (x.Type == CredentialType.Otp || x.Type == CredentialType.Application || x.Type == CredentialType.ThirdPartyToken) && x.Secret != null
							? Helpers.GenerateOTP(x.Secret, internetTime) : "",
						Meta = string.IsNullOrEmpty(x.Meta) ? "" : x.Meta.ToString(),
						ParentCredentialId = x.ParentCredentialId
					}).ToList()));
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Task.FromResult(Result<List<Credential>>.Fail($"Unable to retrieve credentials", HttpStatusCode.BadRequest));
			}
		}

		/// <summary>
		/// Returns one cached credential by its string ID, in the same shape as the list handler:
		/// no password or data, and an OTP for OTP-capable types. Checks run in order: user, empty
		/// id (400), token (401), Guid format (400), then presence in the cache (404).
		/// </summary>
		internal Task<Result<Credential>> ReqHandler_GetCredential(string id, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result<Credential>.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (string.IsNullOrEmpty(id))
					return Task.FromResult(Result<Credential>.Fail("Invalid request", System.Net.HttpStatusCode.BadRequest));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result<Credential>.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				DateTime internetTime = DateTime.UtcNow; // Default UTC time

				// An id such as "abc" fails to parse and returns 400 before the cache is searched.
				if (!Guid.TryParse(id, out Guid credentialId))
					return Task.FromResult(Result<Credential>.Fail("Invalid credential ID format", System.Net.HttpStatusCode.BadRequest));

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == credentialId);

				if (cred == null)
				{
					return Task.FromResult(Result<Credential>.Fail("Credential not found", System.Net.HttpStatusCode.NotFound));
				}

				// Only fetch internet time for OTP credentials with Secret
				if ((cred.Type == CredentialType.Application || cred.Type == CredentialType.Otp || cred.Type == CredentialType.ThirdPartyToken) && cred.Secret != null)
				{

					internetTime = Helpers.GetInternetTime();
				}

				// Meta is copied as stored here and may be null, whereas the list handler turns
				// null into "".
				return Task.FromResult(Result<Credential>.Success(
					new Credential
					{
						ID = cred.ID,
						Type = cred.Type,
						Username = cred.Username,
						Domain = cred.Domain,
						OTP = (cred.Type == CredentialType.Otp || cred.Type == CredentialType.Application || cred.Type == CredentialType.ThirdPartyToken) && cred.Secret != null
							? Helpers.GenerateOTP(cred.Secret, internetTime) : "",
						Meta = cred.Meta,
						ParentCredentialId=cred.ParentCredentialId
					}));
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Task.FromResult(Result<Credential>.Fail($"Unable to retrieve credential", HttpStatusCode.BadRequest));
			}
		}

		/// <summary>
		/// Like the single-get handler, but the result also holds the decrypted password and the
		/// decrypted secret in Data. A decryption exception ends in the catch and returns 503
		/// instead of a partial credential.
		/// </summary>
		internal Task<Result<Credential>> ReqHandler_DecryptCredential(string id, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result<Credential>.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (string.IsNullOrEmpty(id))
					return Task.FromResult(Result<Credential>.Fail("Invalid request", System.Net.HttpStatusCode.BadRequest));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result<Credential>.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				DateTime internetTime = DateTime.UtcNow; // Default UTC time

				if (!Guid.TryParse(id, out Guid credentialId))
					return Task.FromResult(Result<Credential>.Fail("Invalid credential ID format", System.Net.HttpStatusCode.BadRequest));

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == credentialId);

				if (cred == null)
				{
					return Task.FromResult(Result<Credential>.Fail("Credential not found", System.Net.HttpStatusCode.NotFound));
				}

				// Only fetch internet time for OTP credentials with Secret
				if ((cred.Type == CredentialType.Application || cred.Type == CredentialType.Otp || cred.Type == CredentialType.ThirdPartyToken) && cred.Secret != null)
				{
					internetTime = Helpers.GetInternetTime();
				}

				// Password comes from PasswordBytes and Data from Secret; both decryptions run
				// before the response is built.
				return Task.FromResult(Result<Credential>.Success(
					new Credential
					{
						ID = cred.ID,
						Type = cred.Type,
						Username = cred.Username,
						Domain = cred.Domain,
						Password = CryptoService.Decrypt(cred.PasswordBytes),
						Data = CryptoService.Decrypt(cred.Secret),
						OTP = (cred.Type == CredentialType.Otp || cred.Type == CredentialType.Application || cred.Type == CredentialType.ThirdPartyToken) && cred.Secret != null
							? Helpers.GenerateOTP(cred.Secret, internetTime) : "",
						Meta = string.IsNullOrEmpty(cred.Meta) ? "" : cred.Meta.ToString(),
						ParentCredentialId = cred.ParentCredentialId
					}));
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Task.FromResult(Result<Credential>.Fail($"Unable to decrypt credential", HttpStatusCode.ServiceUnavailable));
			}
		}

		/// <summary>
		/// Replaces the type, username, domain, password, secret and meta of one owned credential.
		/// The order matters: the Hub is updated first and local state only after it accepts. The
		/// cache entry is changed in place, and the database row is updated only if one exists for
		/// this user. An event is deposited last.
		/// </summary>
		internal async Task<Result> ReqHandler_UpdateCredential(UpdateCredentialDto dto, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized);

				// With Validate set, the username, domain and password must pass
				// ADUtilities.ValidateCredential before anything changes; with it unset, the check
				// is skipped.
				if (dto.Validate && !ADUtilities.ValidateCredential(dto.Username, dto.Domain, dto.Password))
					return Result.Fail("Validation failed", System.Net.HttpStatusCode.Unauthorized);

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == dto.ID);

				if (cred == null)
					return Result.Fail("Credential not found", System.Net.HttpStatusCode.NotFound);

				// A credential with a ParentCredentialId came from sharing and is refused with
				// 400.
				if (cred.ParentCredentialId != null)
					return Result.Fail("Cannot update a shared credential", System.Net.HttpStatusCode.BadRequest);

				// Reuses the cached ID so the server replaces the same record. Password and Data
				// are encrypted before upload. An empty dto.Meta keeps the existing meta; for
				// example, dto.Meta "" with cached meta "x" keeps "x".
				GKCredential credUpdated = new GKCredential
				{
					ID = cred.ID,
					Type = dto.Type,
					Username = dto.Username,
					Domain = dto.Domain,
					Password = CryptoService.Encrypt(dto.Password),
					Secret = CryptoService.Encrypt(dto.Data),
					Meta = string.IsNullOrEmpty(dto.Meta) ? cred.Meta : dto.Meta
				};

				bool uploaded = await Server.PutCredential(cuser.UserID, credUpdated);

				// On a server refusal the method returns 503 with cache and database untouched.
				if (!uploaded)
					return Result.Fail("Unable to update on server", System.Net.HttpStatusCode.ServiceUnavailable);

				// Changes the cache entry found above through the UpdateCurrentUser callback; the
				// callback's user parameter is not used because cred already belongs to this
				// user's list.
				Manager.Instance.UpdateCurrentUser(u =>
				{
					cred.Type = credUpdated.Type;
					cred.Username = credUpdated.Username;
					cred.Domain = credUpdated.Domain;
					cred.PasswordBytes = credUpdated.Password;
					cred.Secret = credUpdated.Secret;
					cred.Meta = credUpdated.Meta;
				});

				// The row is matched by credential ID and user ID together. In online mode
				// non-login types are not stored locally, so a missing row is normal and simply
				// skips the database write.
				var userCred = await DBAccessSecure.GetCredentialAsync(x => x.ID == credUpdated.ID && x.UserID == cuser.UserID);

				if (userCred != null)
				{
					userCred.Type = credUpdated.Type;
					userCred.Username = credUpdated.Username;
					userCred.Domain = credUpdated.Domain;
					userCred.Password = credUpdated.Password;
					userCred.Secret = credUpdated.Secret;
					userCred.Meta = credUpdated.Meta;
                    
					await DBAccessSecure.UpdateCredentialAsync(userCred);
				}

				// No computerName means the change came from this machine and a local event is
				// deposited; otherwise a remote event records the computer name.
				if (string.IsNullOrEmpty(computerName))
					DepositEventManager.DepositEvent(EventType.CredentialUpdated, credUpdated.ID);
				else
					DepositEventManager.DepositRemoteEvent(EventType.CredentialUpdated, credUpdated.ID, computerName);

				return Result.Success();
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Result.Fail($"Unable to update credential", HttpStatusCode.ServiceUnavailable);
			}
		}

		/// <summary>
		/// Deletes one owned credential: the server first, then the cached entry, then the local
		/// row if one exists, then an event. The id must be non-empty and a valid Guid, and the
		/// credential must be in the cache.
		/// </summary>
		internal async Task<Result> ReqHandler_DeleteCredential(string id, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound);

				if (string.IsNullOrEmpty(id))
					return Result.Fail("Credential ID is required", System.Net.HttpStatusCode.BadRequest);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized);

				if (!Guid.TryParse(id, out Guid credId))
					return Result.Fail("Invalid credential ID format", System.Net.HttpStatusCode.BadRequest);

				var credFromCache = cuser.Credentials.FirstOrDefault(x => x.ID == credId);

				if (credFromCache == null)
					return Result.Fail("Credential not found", System.Net.HttpStatusCode.NotFound);

				bool deleted = await Server.DeleteCredential(cuser.UserID, credId);

				// If the server refuses, nothing local is removed and 503 is returned.
				if (!deleted)
					return Result.Fail("Unable to delete from server", System.Net.HttpStatusCode.ServiceUnavailable);

				Manager.Instance.UpdateCurrentUser(u =>
				{
					// Removes the cached object found above, matching by reference.
					u.Credentials.Remove(credFromCache);
				});

				// The local row may be absent for credentials kept only on the server, so deletion
				// runs only when the row is found.
				var cred = await DBAccessSecure.GetCredentialAsync(x => x.ID == credId && x.UserID == cuser.UserID);

				if (cred != null)
					await DBAccessSecure.DeleteCredentialAsync(cred);

				if (string.IsNullOrEmpty(computerName))
					DepositEventManager.DepositEvent(EventType.CredentialDeleted, credId);
				else
					DepositEventManager.DepositRemoteEvent(EventType.CredentialDeleted, computerName);

				return Result.Success();
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Result.Fail($"Unable to delete credential", HttpStatusCode.ServiceUnavailable);
			}
		}

		/// <summary>
		/// Creates a credential when registration is enabled in the current settings. It is
		/// uploaded first, then added to the cache, then saved locally depending on the mode, and
		/// an event is deposited. The ID read from the new GKCredential after construction is the
		/// one used for the server, cache, database and event.
		/// </summary>
		internal async Task<Result> ReqHandler_CreateCredential(UpdateCredentialDto dto, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound);

				if (CurrentSettings.CredentialRegistrationEnabled == false)
					return Result.Fail("Registration not enabled", System.Net.HttpStatusCode.Unauthorized);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized);

				// Optional directory check of the supplied login, as in the update handler, done
				// before anything is encrypted or uploaded.
				if (dto.Validate && !ADUtilities.ValidateCredential(dto.Username, dto.Domain, dto.Password))
					return Result.Fail("Validation failed", System.Net.HttpStatusCode.Unauthorized);

				// Password and Data are encrypted up front; an empty Meta is stored as null.
				var cred = new GKCredential
				{
					Type = dto.Type,
					Username = dto.Username,
					Domain = dto.Domain,
					Password = CryptoService.Encrypt(dto.Password),
					Secret = CryptoService.Encrypt(dto.Data),
					Meta = string.IsNullOrEmpty(dto.Meta)? null : dto.Meta
				};

				bool uploaded = await Server.PutCredential(cuser.UserID, cred);

				// A server refusal returns 503 before the cache or database are touched.
				if (!uploaded)
					return Result.Fail("Unable to create credential on server", System.Net.HttpStatusCode.ServiceUnavailable);

				// The cache gets a Credential built from the encrypted bytes, so later reads
				// decrypt them when needed.
				Manager.Instance.UpdateCurrentUser(u =>
				{
					u.Credentials.Add(new Credential
					{
						ID = cred.ID,
						Type = cred.Type,
						Username = cred.Username,
						Domain = cred.Domain,
						PasswordBytes = cred.Password,
						Secret = cred.Secret,
						Meta = cred.Meta
					});
				});

				var user = await DBAccessSecure.GetUserAsync(x => x.ID == cuser.UserID);

				if (user != null)
				{
					// In online mode only login types are added to the stored user; in offline
					// mode every type is. For example, a CreditCard credential created online
					// reaches the server and the cache but not the local user record.
					if (SettingsManager.IsOnlineMode)
					{
						if (LoginTypeCredentials.Contains(cred.Type))
						{
							user.Credentials.Add(cred);
							await DBAccessSecure.UpdateUserAsync(user);
						}
					}
					else
					{
						user.Credentials.Add(cred);
						await DBAccessSecure.UpdateUserAsync(user);
					}
				}

				if (string.IsNullOrEmpty(computerName))
					DepositEventManager.DepositEvent(EventType.CredentialAdded, cred.ID);
				else
					DepositEventManager.DepositRemoteEvent(EventType.CredentialAdded, cred.ID, computerName);

				return Result.Success();
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Result.Fail($"Unable to create credential", HttpStatusCode.ServiceUnavailable);
			}
		}

		/// <summary>
		/// Lists only Application-type credentials, with an OTP for those that have a Secret.
		/// Password and data are left out. After an exception it falls through to the 400 failure
		/// at the end.
		/// </summary>
		internal Task<Result<List<Credential>>> ReqHandler_GetApplicationCredentials(string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result<List<Credential>>.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result<List<Credential>>.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				DateTime internetTime = DateTime.UtcNow;

				List<Credential> credentials = cuser.Credentials;

				if (credentials == null || credentials.Count == 0)
					return Task.FromResult(Result<List<Credential>>.Success(new List<Credential>()));

				var appCreds = credentials.Where(x => x.Type == CredentialType.Application).ToList();

				// The time lookup runs only if at least one application credential has a secret.
				if (appCreds.Any(x => x.Secret != null))
				{
					internetTime = Helpers.GetInternetTime();
				}

				return Task.FromResult(Result<List<Credential>>.Success(
					appCreds.Select(x => new Credential
					{
						ID = x.ID,
						Type = x.Type,
						Username = x.Username,
						Domain = x.Domain,
						OTP = x.Secret != null ? Helpers.GenerateOTP(x.Secret, internetTime) : "",
						Meta = string.IsNullOrEmpty(x.Meta) ? "" :  x.Meta.ToString(),
						ParentCredentialId = x.ParentCredentialId
					}).ToList()));
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Task.FromResult(Result<List<Credential>>.Fail($"Unable to retrieve credentials", HttpStatusCode.BadRequest));
		}

		/// <summary>
		/// Deletes several owned credentials. Requested IDs not in the cache are ignored, and only
		/// IDs the server confirmed are removed locally. An event is deposited even when the server
		/// failed partway, and the result reports that failure.
		/// </summary>
		internal async Task<Result> ReqHandler_DeleteCredentialsInBulk(List<Guid> ids, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized);

				// An empty list returns 400 before any lookup, and a list matching nothing in the
				// cache returns 404.
				if (ids.Count == 0)
					return Result.Fail("No credentials to delete", System.Net.HttpStatusCode.BadRequest);

				var credsFromCache = cuser.Credentials.Where(y => ids.Contains(y.ID)).ToList();

				if (credsFromCache.Count == 0)
					return Result.Fail("No credentials found", System.Net.HttpStatusCode.NotFound);

				var credIdsToDelete = credsFromCache.Select(x => x.ID).ToList();
				var deletedIds = new HashSet<Guid>();
				bool serverFailed = false;
				// Servers at or above version 3.8.0 get one bulk call that succeeds or fails as a
				// whole. A null or older version takes the per-item path.
				var version = await Server.GetServerVersion();

				if (version != null && version >= new Version("3.8.0"))
				{
					bool deleted = await Server.DeleteCredentialsInBulk(cuser.UserID, credIdsToDelete);
					if (deleted)
					{
						deletedIds.UnionWith(credIdsToDelete);
					}
					else
					{
						serverFailed = true;
					}
				}
				else
				{
					// Deletes one at a time and stops at the first refusal. For example, with A, B
					// and C, if B fails then deletedIds holds only A, A is removed locally, and
					// 503 is returned.
					foreach (Guid credId in credIdsToDelete)
					{
						bool deleted = await Server.DeleteCredential(cuser.UserID, credId);
						if (!deleted)
						{
							serverFailed = true;
							break;
						}
						deletedIds.Add(credId);
					}
				}

				// Local cleanup runs only for confirmed IDs, so the database and cache never lose
				// an entry the server still holds.
				if (deletedIds.Count > 0)
				{
					var user = await DBAccessSecure.GetUserAsync(x => x.ID == cuser.UserID, true);

					if (user != null)
					{
						// Only rows present in the stored user's credentials are deleted; IDs with
						// no local row are skipped.
						var credsFromDb = user.Credentials.Where(y => deletedIds.Contains(y.ID)).ToList();
						await DBAccessSecure.DeleteCredentialsAsync(credsFromDb);
					}
					Manager.Instance.UpdateCurrentUser(u =>
					{
						// Removes the cached objects whose IDs were confirmed, matching by
						// reference.
						foreach (Credential cred in credsFromCache.Where(c => deletedIds.Contains(c.ID)))
						{
							u.Credentials.Remove(cred);
						}
					});
				}

				// The event carries no credential IDs; a remote event carries only the computer
				// name.
				if (string.IsNullOrEmpty(computerName))
					DepositEventManager.DepositEvent(EventType.CredentialDeleted);
				else
					DepositEventManager.DepositRemoteEvent(EventType.CredentialDeleted, computerName);

				return serverFailed ? Result.Fail("Unable to connect to Hub", System.Net.HttpStatusCode.ServiceUnavailable) : Result.Success();
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
				return Result.Fail($"Unable to delete credentials", HttpStatusCode.OK);
			}
		}

		/// <summary>
		/// Imports a list of credentials after checking the registration setting, the token and
		/// that the user exists in the local database. Every item is encrypted into a queue before
		/// any upload. On the first server failure the method returns 503, and credentials saved
		/// before it stay saved on the server, in the database and in the cache.
		/// </summary>
		internal async Task<Result> ReqHandler_CreateCredentialsInBulk(List<UpdateCredentialDto> credentialsListDtos, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound);

				if (CurrentSettings.CredentialRegistrationEnabled == false)
					return Result.Fail("Credential registration is disabled", System.Net.HttpStatusCode.Unauthorized);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized);

				var user = await DBAccessSecure.GetUserAsync(x => x.ID == cuser.UserID);
				if (user == null) return Result.Fail("User not found", System.Net.HttpStatusCode.NotFound);
				var credsToAdd = new Queue<GKCredential>();

				foreach (UpdateCredentialDto dto in credentialsListDtos)
				{
					credsToAdd.Enqueue(new GKCredential
					{
						Type = dto.Type,
						Username = dto.Username,
						Domain = dto.Domain,
						Password = CryptoService.Encrypt(dto.Password),
						Secret = CryptoService.Encrypt(dto.Data),
						Meta = string.IsNullOrEmpty(dto.Meta) ? null : dto.Meta
					});
				}
				var version = await Server.GetServerVersion();
				// Newer servers take batches of up to 50: for example, 120 items go up as 50, 50
				// and 20. Each accepted batch is saved locally and cached before the next batch is
				// sent.
				if (version != null && version >= new Version("3.8.0"))
				{
					// Process in batches of 50
					do
					{
						var credsToAddBatch = credsToAdd.DequeueChunk(50).ToList();
						if (!await Server.PostCredentialsInBulk(user.ID, credsToAddBatch))
						{
							return Result.Fail("Unable to connect to Hub", System.Net.HttpStatusCode.ServiceUnavailable);
						}

						foreach (GKCredential cred in credsToAddBatch)
						{
							// A credential goes into the local user record when the app is offline
							// or it is a login type, the same rule as the single create.
							if (!CurrentSettings.IsOnlineMode || LoginTypeCredentials.Contains(cred.Type))
							{
								user.Credentials.Add(cred);
							}
						}

						// One database update per batch persists every credential added to the
						// user in that batch.
						await DBAccessSecure.UpdateUserAsync(user);

						Manager.Instance.UpdateCurrentUser(u =>
						{
							foreach (GKCredential cred in credsToAddBatch)
							{
								u.Credentials.Add(new Credential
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
						});
					} while (credsToAdd.Count > 0);
				}
				else
				{
					// Older servers take one upload per credential. The queue is only enumerated
					// here, not drained, and each accepted credential is saved and cached before
					// the next upload.
					foreach (GKCredential cred in credsToAdd)
					{
						if (!await Server.PutCredential(user.ID, cred))
						{
							return Result.Fail("Unable to connect to Hub", System.Net.HttpStatusCode.ServiceUnavailable);
						}
						if (!CurrentSettings.IsOnlineMode || LoginTypeCredentials.Contains(cred.Type))
						{
							user.Credentials.Add(cred);
						}
						await DBAccessSecure.UpdateUserAsync(user);
						Manager.Instance.UpdateCurrentUser(u =>
						{
							u.Credentials.Add(new Credential
							{
								ID = cred.ID,
								Type = cred.Type,
								Username = cred.Username,
								Domain = cred.Domain,
								PasswordBytes = cred.Password,
								Secret = cred.Secret,
								Meta = cred.Meta
							});
						});
					}
				}

				return Result.Success();
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Result.Fail($"Unable to create credentials", HttpStatusCode.ServiceUnavailable);
		}

		/// <summary>
		/// Returns decrypted credentials for export only after the PIN or OTP code passes
		/// VerifyPinOrOtpCode. A null or empty ids list exports everything; otherwise only the
		/// listed IDs are exported, and unknown IDs are skipped. A null PasswordBytes or Secret
		/// becomes "" instead of being decrypted.
		/// </summary>
		internal Task<Result<List<UpdateCredentialDto>>> ReqHandler_ExportCredentialsInBulk(string pin, string token = null, List<Guid> ids = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result<List<UpdateCredentialDto>>.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result<List<UpdateCredentialDto>>.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				// A missing PIN returns 401 without a verification attempt; a wrong one also
				// returns 401.
				if (string.IsNullOrEmpty(pin))
					return Task.FromResult(Result<List<UpdateCredentialDto>>.Fail("PIN required", System.Net.HttpStatusCode.Unauthorized));

				if (!VerifyPinOrOtpCode(pin))
					return Task.FromResult(Result<List<UpdateCredentialDto>>.Fail("PIN verification failed", System.Net.HttpStatusCode.Unauthorized));

				var credsFromDb = cuser.Credentials;

				if (credsFromDb == null || credsFromDb.Count == 0)
					return Task.FromResult(Result<List<UpdateCredentialDto>>.Fail("No credentials available", System.Net.HttpStatusCode.NotFound));

				return Task.FromResult(Result<List<UpdateCredentialDto>>.Success(credsFromDb
					.ToList()
					.Where(i => ids == null || ids.Count == 0 || ids.Contains(i.ID))
					.Select(i => new UpdateCredentialDto
					{
						Type = i.Type,
						Domain = i.Domain,
						Username = i.Username,
						Password = i.PasswordBytes == null ? "" : CryptoService.Decrypt(i.PasswordBytes),
						Data = i.Secret == null ? "" : CryptoService.Decrypt(i.Secret),
						ID = i.ID,
						Meta = string.IsNullOrEmpty(i.Meta) ? "" : i.Meta.ToString()
					}).ToList()));
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Task.FromResult(Result<List<UpdateCredentialDto>>.Fail($"Unable to export credentials", HttpStatusCode.BadRequest));
		}

		/// <summary>
		/// Shares one owned credential with Hub users. This is available only in Enterprise
		/// settings, and nothing local changes; the server call alone decides the result. Empty or
		/// missing recipients, an empty ID, a credential that is not cached, or one already
		/// received through sharing each return a failure before the server is called.
		/// </summary>
		internal async Task<Result> ReqHandler_ShareCredential(LocalServerDto.GuidListDto userIdList, Guid id, string token = null)
		{
			try
			{
				var cuser = CurrentUser;
				if (cuser == null)
					return Result.Fail("No user connected", HttpStatusCode.NotFound);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result.Fail("No user connected", HttpStatusCode.Unauthorized);

				if (CurrentSettings.IsEnterprise == false)
					return Result.Fail("Only available for Enterprise", System.Net.HttpStatusCode.BadRequest);

				if (id == Guid.Empty)
					return Result.Fail("No password selected for sharing", HttpStatusCode.BadRequest);

				if (userIdList == null || userIdList?.Ids == null || userIdList.Ids.Count == 0)
					return Result.Fail("No users selected to share with", HttpStatusCode.BadRequest);

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == id);

				if (cred == null)
					return Result.Fail("Credential not found", System.Net.HttpStatusCode.NotFound);

				if (cred.ParentCredentialId != null)
					return Result.Fail("Cannot share a password that was shared with you", System.Net.HttpStatusCode.BadRequest);

				bool shared = await Server.ShareCredential(cuser.UserID, cred.ID, userIdList.Ids);

				// A server refusal returns 503; an exception also ends with 503 after logging.
				if (!shared)
					return Result.Fail("Unable to share credential with selected users", HttpStatusCode.ServiceUnavailable);

				return new Result { Succeeded = true };
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Result.Fail("Unable to share credential with selected users", HttpStatusCode.ServiceUnavailable);
		}

		/// <summary>
		/// Records that a credential was accessed; no credential data is returned. The userID
		/// string must parse and equal the connected user's ID, otherwise 400 or 404 is returned.
		/// The credential must also be in the cache before the event is deposited.
		/// </summary>
		internal Task<Result> ReqHandler_UseCredential(string id, string userID = null, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				if (userID == null)
					return Task.FromResult(Result.Fail("User ID is required", System.Net.HttpStatusCode.BadRequest));

				if (!Guid.TryParse(userID, out Guid userIdGuid))
					return Task.FromResult(Result.Fail("Invalid user ID format", System.Net.HttpStatusCode.BadRequest));

				if (cuser.UserID != userIdGuid)
					return Task.FromResult(Result.Fail("User ID doesn't belong to the connected user", System.Net.HttpStatusCode.NotFound));

				if (string.IsNullOrEmpty(id))
					return Task.FromResult(Result.Fail("Credential ID is required", System.Net.HttpStatusCode.BadRequest));

				if (!Guid.TryParse(id, out Guid credId))
					return Task.FromResult(Result.Fail("Invalid credential ID", System.Net.HttpStatusCode.BadRequest));

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == credId);
				if (cred == null)
					return Task.FromResult(Result.Fail("Credential not found", System.Net.HttpStatusCode.NotFound));

				// A local event carries the credential ID, while a remote event carries only the
				// computer name.
				if (string.IsNullOrEmpty(computerName))
					DepositEventManager.DepositEvent(EventType.LocalCredentialAccessed, credId);
				else
					DepositEventManager.DepositRemoteEvent(EventType.LocalCredentialAccessed, computerName);

				return Task.FromResult(Result.Success());
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Task.FromResult(Result.Fail("Unable to mark credential use", System.Net.HttpStatusCode.BadRequest));
		}

		/// <summary>
		/// Same checks as ReqHandler_UseCredential, but it deposits LocalAppCredentialUsed. The
		/// credential's type is not checked here.
		/// </summary>
		internal Task<Result> ReqHandler_UseAppCredential(string id, string userID = null  , string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				if (userID == null)
					return Task.FromResult(Result.Fail("User ID is required", System.Net.HttpStatusCode.BadRequest));

			    if (!Guid.TryParse(userID, out Guid userIdGuid))
			        return Task.FromResult(Result.Fail("Invalid user ID format", System.Net.HttpStatusCode.BadRequest));

			    if (userID != null && cuser.UserID != userIdGuid)
					return Task.FromResult(Result.Fail("User ID doesn't belong to the connected user", System.Net.HttpStatusCode.NotFound));

				if (string.IsNullOrEmpty(id))
					return Task.FromResult(Result.Fail("Credential ID is required", System.Net.HttpStatusCode.BadRequest));

				if (!Guid.TryParse(id, out Guid credId))
					return Task.FromResult(Result.Fail("Invalid credential ID", System.Net.HttpStatusCode.BadRequest));

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == credId);
				if (cred == null)
					return Task.FromResult(Result.Fail("Credential not found", System.Net.HttpStatusCode.NotFound));

				if (string.IsNullOrEmpty(computerName))
					DepositEventManager.DepositEvent(EventType.LocalAppCredentialUsed, cred.ID);
				else
					DepositEventManager.DepositRemoteEvent(EventType.LocalAppCredentialUsed, computerName);

				return Task.FromResult(Result.Success());
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Task.FromResult(Result.Fail("Unable to mark credential use", System.Net.HttpStatusCode.BadRequest));
		}

		/// <summary>
		/// Changes the directory password of a cached credential through ADUtilities, using the
		/// cached username and domain. Both the old and the new password must be supplied. Errors
		/// inside the change are returned as 400 with their message, and only errors outside it are
		/// logged.
		/// </summary>
		internal Task<Result> ReqHandler_ChangeADPassword(ChangeADCredentialDto dto, string computerName = null, string token = null)
		{
			try
			{
				ConnectedUser cuser = CurrentUser;

				if (cuser == null)
					return Task.FromResult(Result.Fail("No user connected", System.Net.HttpStatusCode.NotFound));

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Task.FromResult(Result.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized));

				if (dto == null || dto.ID == Guid.Empty || string.IsNullOrEmpty(dto.OldPassword) || string.IsNullOrEmpty(dto.NewPassword))
					return Task.FromResult(Result.Fail("Invalid request", System.Net.HttpStatusCode.BadRequest));

				var cred = cuser.Credentials.FirstOrDefault(x => x.ID == dto.ID);

				if (cred == null)
					return Task.FromResult(Result.Fail("Credential not found", System.Net.HttpStatusCode.NotFound));

				var oldPassword = string.IsNullOrEmpty(dto.OldPassword)? CryptoService.Decrypt(cred.PasswordBytes) : dto.OldPassword;

				try
				{
					var res = ADUtilities.ChangeADPassword(cred.Username, cred.Domain, oldPassword, dto.NewPassword);

					// The cached and stored credential are not changed here, whatever the outcome.
					if (res.Succeeded)
						return Task.FromResult(Result.Success());

					return Task.FromResult(
						Result.Fail(res.ErrorMessage ?? "Failed to change AD password", System.Net.HttpStatusCode.BadRequest));
				}
				catch (Exception ex)
				{
					return Task.FromResult(Result.Fail(ex.Message ?? "Failed to change AD password", System.Net.HttpStatusCode.BadRequest));
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Task.FromResult(Result.Fail($"Unable to change AD password", System.Net.HttpStatusCode.BadRequest));
		}

		/// <summary>
		/// Looks up Hub users by email for sharing; this is available only in Enterprise settings.
		/// No match gives an empty success, not a failure.
		/// </summary>
		internal async Task<Result<List<ShareUsersListFromServerDto>>> ReqHandler_GetAllUsersFromHub(string email, string token = null)
		{
			try
			{
				var cuser = CurrentUser;

				if (cuser == null)
					return Result<List<ShareUsersListFromServerDto>>.Fail("No user connected", System.Net.HttpStatusCode.NotFound);

				if (!Helpers.TokenNullOrValid(token, cuser.Token))
					return Result<List<ShareUsersListFromServerDto>>.Fail("No user connected", System.Net.HttpStatusCode.Unauthorized);

				if (CurrentSettings.IsEnterprise == false)
					return Result<List<ShareUsersListFromServerDto>>.Fail("Only available for Enterprise", System.Net.HttpStatusCode.BadRequest);

				var users = await Server.GetUsersByEmail(email);

				if (users == null || users.Count == 0)
					return Result<List<ShareUsersListFromServerDto>>.Success(new List<ShareUsersListFromServerDto>());

				// Leaves out the connected user so the share targets never include the caller; if
				// that leaves nothing, an empty success is returned.
				var names = users.Where(x=>x.GatekeeperUserId != cuser.UserID).Select(x=> new ShareUsersListFromServerDto { Id = x.GatekeeperUserId, Name = x.Name, Email = x.Email, Groups = x.Groups }).ToList();

				if (names == null || names.Count == 0)
					return Result<List<ShareUsersListFromServerDto>>.Success(new List<ShareUsersListFromServerDto>());

				return Result<List<ShareUsersListFromServerDto>>.Success(names);
			}
			catch (Exception ex)
			{
				LogHelper.Error(ex.Message);
			}

			return Result<List<ShareUsersListFromServerDto>>.Fail("Unable find users in Hub", System.Net.HttpStatusCode.ServiceUnavailable);
		}

		/// <summary>
		/// Returns a fixed list describing the supported endpoints, credential types and fields. It
		/// needs no connected user, and the token is not read.
		/// </summary>
		internal Task<Result<List<CredentialFeature>>> ReqHandler_GetFeatures(string token = null)
		{
			var list = new List<CredentialFeature>
			{
				new CredentialFeature { Key = "Endpoint", Value = "CreateCredentialsInBulk, DeleteCredentialsInBulk, ExportCredentials" },
				new CredentialFeature { Key = "CredentialType", Value = "Web, Otp, Domain, AzureAD, WinLocal, MacLocal, Application, SecureNotes, BankAccount, CreditCard, Form" },
				new CredentialFeature { Key = "Fields", Value = "Type, Username, Domain, Password, Data, Meta" },
			};
			return Task.FromResult(Result<List<CredentialFeature>>.Success(list));
		}

		#endregion

		#endregion
	}
}
