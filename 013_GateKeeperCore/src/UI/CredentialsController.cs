/*
 * Exposes a Web API for the signed-in user's stored credentials: reading, listing, creating,
 * updating, deleting, bulk create and delete, export, and sharing. Most actions first return 404
 * when Manager.Instance.CurrentUser is null. When a token query value is given, it must match the
 * user's token. Single-credential lookups filter by the current user's ID. Passwords and secret
 * data pass through Manager.Instance.Native for encryption and decryption, so the database holds
 * only encrypted values. In enterprise mode, changes go to the server first, and the local
 * database is saved only after the server accepts them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using GateKeeper.Core.Model;
using GateKeeper.Core.Native;
using GateKeeper.Core.Server;
using GateKeeper.Core.Util;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace GateKeeper.Core.UI
{
	/// <summary>
	/// State comes from the Manager.Instance singleton, and each action opens and disposes its own
	/// GKDBContext.
	/// </summary>
	public class CredentialsController : ApiController
	{
		/// <summary>
		/// Decrypts Credentials based on the ID passed
		/// </summary>
		/// <param name="id">The ID (GUID) attached to the credential</param>
		/// <returns>Returns an HTTP response 200 with (Password, Username, and Domain) strings inside the content or 404</returns>
		[HttpGet]
		public async Task<IHttpActionResult> DecryptCredential(string id, string token = null)
		{
			// With no signed-in user the action answers 404 rather than 401.
			if (Manager.Instance.CurrentUser == null)
			{
				return NotFound();
			}
            // The token is optional: when it is omitted no check is made, and a value that is not
            // a GUID makes Guid.Parse throw.
            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
			// Stays null unless a credential type needs a time-based code; it is passed as is to
			// GenerateOTP.
			DateTime? internetTime = null;
			using (var context = new GKDBContext())
			{
				Guid guid = Guid.Parse(id);
				// Matching on UserID as well as ID means another user's credential ID yields the
				// same 404 as an unknown ID.
				GKCredential credential = await context.GKCredentials.FirstOrDefaultAsync(x => x.ID == guid && x.UserID == Manager.Instance.CurrentUser.UserID);
				if (credential == null)
				{
					return NotFound();
				}

				// Only OTP and Application credentials trigger the internet time request, so other
				// types need no network call.
				if (credential.Type == CredentialType.Otp || credential.Type == CredentialType.Application )
				{
					internetTime = Manager.Instance.GetInternetTime();
				}
				// Password and Data are returned decrypted, while Meta and ParentCredentialId
				// become empty strings when absent, so clients never see null for them.
				return Ok(new { credential.ID,
					        credential.Type,
                            credential.Username,
                            credential.Domain,
                            Password = Manager.Instance.Native.Decrypt(credential.Password),
                            Data = Manager.Instance.Native.Decrypt(credential.Secret),
							OTPCode = credential.GenerateOTP(internetTime),
                            Meta = string.IsNullOrEmpty(credential.Meta) ? "" :credential.Meta.ToString(),
							ParentCredentialId = !credential.ParentCredentialId.HasValue? "":credential.ParentCredentialId.Value.ToString()
				});

			}
		}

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
            DateTime? internetTime = null;
            using (var context = new GKDBContext())
			{
				// Include loads the Credentials collection in the same query; without it the
				// collection would not be populated for the checks below.
				var user = await context.GKUsers.Include(x => x.Credentials).FirstOrDefaultAsync(x => x.ID == Manager.Instance.CurrentUser.UserID);
				if (user == null)
				{
					return NotFound();
				}

				// One time request serves the whole list when at least one credential needs an OTP
				// code.
				if (user.Credentials.Any(x => x.Type == CredentialType.Application || x.Type == CredentialType.Otp))
				{
					internetTime = Manager.Instance.GetInternetTime();
				}

				// Unlike DecryptCredential, the listing carries no Password or Data, only
				// identifying fields and the current OTP code.
				return Ok(user.Credentials.Select(x => new
				{
					x.ID,
					x.Type,
					Username = x.Username,
					Domain = x.Domain,
					OTPCode = x.GenerateOTP(internetTime),
					Meta = string.IsNullOrEmpty(x.Meta) ? "" : x.Meta.ToString(),
					ParentCredentialId = !x.ParentCredentialId.HasValue ? "" : x.ParentCredentialId.Value.ToString()
				} ));

			}
			
		}

		[HttpDelete]
		public async Task<IHttpActionResult> DeleteCredential(string id, string computerName = null, string token = null)
		{
            if (Manager.Instance.CurrentUser == null)
            {
                return NotFound();
            }
            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
            using (var context = new GKDBContext())
			{
				// GKUser is included so that credential.GKUser.ID is available for the server
				// call.
				GKCredential credential = await context.GKCredentials.Include(x => x.GKUser).FirstOrDefaultAsync(x => x.ID == Guid.Parse(id) && x.UserID == Manager.Instance.CurrentUser.UserID);
				if (credential == null)
				{
					return NotFound();
				}
				// In enterprise mode the server delete must succeed first; on failure the action
				// answers 503 and the local row stays.
				if(Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.DeleteCredential(credential.GKUser.ID, credential.ID))
				{
					return StatusCode(HttpStatusCode.ServiceUnavailable);
				}
				context.GKCredentials.Remove(credential);
				await context.SaveChangesAsync();
			
			}

			// The event is deposited only after the local delete is saved, and computerName
			// decides whether it is recorded locally or for that remote computer.
			if (computerName == null) {
				Manager.Instance.DepositEvent(EventType.CredentialDeleted);
			} else {
				Manager.Instance.DepositRemoteEvent(EventType.CredentialDeleted, computerName);
			}
			return Ok();
		}

		[HttpPut]
		public async Task<IHttpActionResult> UpdateCredential([FromBody]UpdateCredentialDto dto, string computerName = null, string token = null)
		{
            if (Manager.Instance.CurrentUser == null)
			{
				return NotFound();
			}
            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
            // With Validate set, the username, domain and password are checked by the native
            // validator before anything is stored, and a failure answers 401 without touching the
            // database.
            if (dto.Validate)
			{
				if (! Manager.Instance.Native.ValidateCredential(dto.Username, dto.Domain, dto.Password))
				{
					return StatusCode(HttpStatusCode.Unauthorized);
				}
			}
			using (var context = new GKDBContext())
			{
                GKCredential cred = await context.GKCredentials.Include(x => x.GKUser).FirstOrDefaultAsync(x => x.ID == Guid.Parse(dto.ID) && x.UserID == Manager.Instance.CurrentUser.UserID);
				if (cred != null)
				{
					// A credential with a ParentCredentialId was shared with this user and is
					// rejected with 400 before any field changes.
					if(cred.ParentCredentialId.HasValue){
						// Shared passwords updating is disabled
						return BadRequest("Cannot update a shared password");
					}
					cred.Type = (CredentialType) dto.Type;
					cred.Username = dto.Username;
					cred.Domain = dto.Domain;
					// Password and Data are re-encrypted on every update, even when they are
					// unchanged.
					cred.Password = Manager.Instance.Native.Encrypt(dto.Password);
					cred.Secret = Manager.Instance.Native.Encrypt(dto.Data);
                    // An empty or null dto.Meta keeps the stored Meta, so this path cannot clear
                    // Meta; for example, Meta "" leaves an existing value in place.
                    cred.Meta = string.IsNullOrEmpty(dto.Meta) ? cred.Meta : dto.Meta;

					//If sending the update to the server fails, return service unavailable to notify client.
					if (Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutCredential(cred.GKUser.ID, cred))
					{
						return StatusCode(HttpStatusCode.ServiceUnavailable);
					}
					//if the credential was either created in the cloud, or stored locally, save locally.
					context.GKCredentials.Update(cred);
					await context.SaveChangesAsync();

					if (computerName == null) {
						Manager.Instance.DepositEvent(EventType.CredentialUpdated, cred.ID);
					} else {
						Manager.Instance.DepositRemoteEvent(EventType.CredentialUpdated, cred.ID, computerName);
					}

					return Ok();
				}
			}
			// Reached when no credential with that ID belongs to the current user.
			return NotFound();
		}

		[HttpPost]
		public async Task<IHttpActionResult> CreateCredential([FromBody]UpdateCredentialDto dto, string computerName = null, string token = null)
		{
            // Creation also needs CredentialRegistrationEnabled; when it is off the action answers
            // 404 as if the endpoint were absent.
            if (Manager.Instance.CurrentUser == null || ! Manager.Instance.CurrentSettings.CredentialRegistrationEnabled)
			{
				return NotFound();
			}
            if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
            {
                return Unauthorized();
            }
            if (dto.Validate)
			{
				if (! Manager.Instance.Native.ValidateCredential(dto.Username, dto.Domain, dto.Password))
				{
					return StatusCode(HttpStatusCode.Unauthorized);
				}
			}
			using (var context = new GKDBContext())
			{
				var user = await context.GKUsers.Include(x => x.Credentials).FirstOrDefaultAsync(x => x.ID == Manager.Instance.CurrentUser.UserID);
				if (user != null)
				{
					// Empty Meta is stored as null here, while reads turn it back into an empty
					// string.
					GKCredential cred = new GKCredential
					{
						Type = (CredentialType)dto.Type,
						Username = dto.Username,
						Domain = dto.Domain,
						Password = Manager.Instance.Native.Encrypt(dto.Password),
						Secret = Manager.Instance.Native.Encrypt(dto.Data),
						Meta = string.IsNullOrEmpty(dto.Meta) ? null : dto.Meta
					};

					//if sending the credential to the server fails, return service unavailable to notify the client.
					if (Manager.Instance.CurrentSettings.IsEnterprise && !Manager.Instance.Server.PutCredential(user.ID, cred))
					{
						return StatusCode(HttpStatusCode.ServiceUnavailable);
					}
					//if the credential was successfully generated in the cloud, or credential was generated locally
					user.Credentials.Add(cred);
					// The credential is added through the user's collection, so EF Core links it
					// to the user when SaveChangesAsync runs.
					context.GKUsers.Update(user);

					await context.SaveChangesAsync();
					// The event carries the new credential's ID, unlike the delete event.
					if (computerName == null) {
						Manager.Instance.DepositEvent(EventType.CredentialRegistered, cred.ID);
					} else {
						Manager.Instance.DepositRemoteEvent(EventType.CredentialRegistered, cred.ID, computerName);
					}
					return Ok();
				}
			}

			return NotFound();
		}
		
		[HttpPost]
		public async Task<IHttpActionResult> CreateCredentialsInBulk([FromBody] List<UpdateCredentialDto> credentialsListDtos, string computerName = null, string token = null)
		{
			if (Manager.Instance.CurrentUser == null || !Manager.Instance.CurrentSettings.CredentialRegistrationEnabled)
			{
				return NotFound();
			}
			if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
			{
				return Unauthorized();
			}
			// Every new credential is built and encrypted before any server call, and the queue
			// then feeds the chunked upload.
			Queue<GKCredential> credsToAdd = new Queue<GKCredential>();

			using (var context = new GKDBContext())
			{
				var user = await context.GKUsers.Include(x => x.Credentials).FirstOrDefaultAsync(x => x.ID == Manager.Instance.CurrentUser.UserID);
				if (user != null)
				{

					foreach (var credential in credentialsListDtos)
					{
						credsToAdd.Enqueue(new GKCredential
						{
							Type = (CredentialType)credential.Type,
							Username = credential.Username,
							Domain = credential.Domain,
							Password = Manager.Instance.Native.Encrypt(credential.Password),
							Secret = Manager.Instance.Native.Encrypt(credential.Data),
							Meta = string.IsNullOrEmpty(credential.Meta) ? null : credential.Meta
						});
					}

					// In enterprise mode the server version decides between bulk and one-by-one
					// uploads.
					if (Manager.Instance.CurrentSettings.IsEnterprise)
					{
						Version version = Manager.Instance.Server.GetServerVersion(false);
						// Servers at version 3.8.0 or later take bulk posts; a null version, where
						// the version could not be read, falls back to one PutCredential per
						// credential.
						if (version != null && version >= new Version("3.8.0"))
						{
							do
							{
								// Uploads go in chunks of 50; for example, 120 credentials become
								// uploads of 50, 50 and 20. A failed chunk returns 503 before
								// SaveChangesAsync, so nothing from this request is saved locally,
								// including chunks the server already accepted.
								var tempCreds = credsToAdd.DequeueChunk<GKCredential>(50).ToList<GKCredential>();

								if (!Manager.Instance.Server.PostCredentialsInBulk(user.ID, tempCreds))
								{
									return StatusCode(HttpStatusCode.ServiceUnavailable);
								}
								foreach (GKCredential credential in tempCreds)
								{
									user.Credentials.Add(credential);
								}
							} while (credsToAdd.Count > 0);
						}
						else
						{
							// Stops at the first credential the server rejects, and again nothing
							// is saved locally.
							foreach (GKCredential credential in credsToAdd)
							{
								if (!Manager.Instance.Server.PutCredential(user.ID, credential))
								{
									return StatusCode(HttpStatusCode.ServiceUnavailable);
								}
								user.Credentials.Add(credential);
							}
						}
                        
					} else
					{ 
						// Without enterprise mode all credentials go straight to the local
						// database.
						foreach (GKCredential credential in credsToAdd)
						{ 	
							user.Credentials.Add(credential);
						}
					}
					// The whole batch is saved in one SaveChangesAsync call; this action deposits
					// no events.
					context.GKUsers.Update(user);
					await context.SaveChangesAsync();

					return Ok();
				}
			}

			
			return NotFound();
		}

		[HttpPut]
		public async Task<IHttpActionResult> DeleteCredentialsInBulk([FromBody] GuidListDto credentialIdList, string computerName = null, string token = null)
		{
			
			if (Manager.Instance.CurrentUser == null)
			{
				return NotFound();
			}
			if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
			{
				return Unauthorized();
			}
			try{
			using (var context = new GKDBContext())
			{
				var user = await context.GKUsers.Include(x => x.Credentials).FirstOrDefaultAsync(x => x.ID == Manager.Instance.CurrentUser.UserID);

				// Only IDs that belong to this user are selected, and unknown IDs are ignored;
				// ToList returns a list, possibly empty, never null.
				var credentialList = user.Credentials.Where(y => credentialIdList.Ids.Contains(y.ID)).ToList<GKCredential>();
				if (credentialList == null)
				{
					return NotFound();
				}

				List<Guid> credentialIds = credentialList.Select(x => x.ID).ToList<Guid>();



				// As with bulk creation, local rows are removed only after the server confirms the
				// deletes.
				if (Manager.Instance.CurrentSettings.IsEnterprise)
				{
					Version version = Manager.Instance.Server.GetServerVersion(false);
					// Servers at version 3.8.0 or later take one bulk delete call; older or
					// unknown versions get one DeleteCredential call per ID.
					if (version != null && version >= new Version("3.8.0"))
					{
						if (!Manager.Instance.Server.DeleteCredentialsInBulk(user.ID, credentialIds))
						{
							return StatusCode(HttpStatusCode.ServiceUnavailable);
						}
						context.GKCredentials.RemoveRange(credentialList);
					}
					else
					{
						// The first failed server delete returns 503, and no local rows are
						// removed, even for IDs the server already deleted.
						foreach (Guid guid in credentialIds)
						{
							if (!Manager.Instance.Server.DeleteCredential(user.ID, guid))
							{
								return StatusCode(HttpStatusCode.ServiceUnavailable);
							}
						}
						context.GKCredentials.RemoveRange(credentialList);
					}
				}
				else
				{
					context.GKCredentials.RemoveRange(credentialList);
				}
				await context.SaveChangesAsync();
			}
			} catch (Exception e)
			{
				// Any exception in the block, such as one from a missing user record, is logged to
				// the console and answered with 500.
				Console.WriteLine("Error in DeleteCredentialsInBulk: {0}", e.Message);
				return InternalServerError();
			}

			return Ok();
		}

		[HttpPost]
		public async Task<IHttpActionResult> ExportCredentialsInBulk([FromBody] GuidListDto credentialIdList, string pin, string token = null)
		{
			// Export is gated on a PIN or OTP code through VerifyPinOrOtpCode instead of the
			// CurrentUser null check; a failed check answers 404.
			if (!Manager.Instance.VerifyPinOrOtpCode(pin))
			{
				return NotFound();
			}
			if (token != null && Manager.Instance.CurrentUser.Token != Guid.Parse(token))
			{
				return Unauthorized();
			}
			try
			{
				using (var context = new GKDBContext())
				{
					var user = await context.GKUsers.Include(x => x.Credentials).FirstOrDefaultAsync(x => x.ID == Manager.Instance.CurrentUser.UserID);

					//if Ids.Count == 0, then export all credentials by setting credentialList to user.Credentials
					var credentialList = ( credentialIdList == null || credentialIdList.Ids.Count < 1) ? user.Credentials.ToList<GKCredential>() : 
							                user.Credentials.Where(y => credentialIdList.Ids.Contains(y.ID)).ToList<GKCredential>();

					if (credentialList == null)
					{
						return NotFound();
					}

					// Builds plaintext DTOs: null Password or Secret values become empty strings
					// instead of being decrypted, and Validate is left false.
					List<UpdateCredentialDto> creds = new List<UpdateCredentialDto>();
					foreach (var cred in credentialList)
					{
						creds.Add(new UpdateCredentialDto
						{
							Type = (int)cred.Type,
							Domain = cred.Domain,
							Username = cred.Username,
							Password = (cred.Password == null ? "" : Manager.Instance.Native.Decrypt(cred.Password)),
							Data = (cred.Secret == null ? "" : Manager.Instance.Native.Decrypt(cred.Secret)),
                            ID = cred.ID.ToString(),
							Meta = string.IsNullOrEmpty(cred.Meta) ? "" : cred.Meta.ToString()
						});
					}
					// The response holds decrypted passwords and data for every selected
					// credential.
					return Ok(creds);
				}
			} catch (Exception e)
			{
				// After logging, control falls through to the 400 response below.
				Console.WriteLine("Error in ExportCredentialsInBulk: {0}", e.Message);
			}
			return BadRequest("Error exporting passwords");
		}

		[HttpGet]
		public async Task<IHttpActionResult> GetAllUsers(string email = null, string token = null)
		{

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
				// The server returns users, optionally filtered by email, and any exception from
				// the call is answered with 503.
				var usersList = Manager.Instance.Server.GetAllUsers(email);
				
				List<Object> userList = new List<object>();

				foreach (var user in usersList)
				{
					// The signed-in user is left out of the list of users to share with.
					if (user.GatekeeperUserId != Manager.Instance.CurrentUser.UserID)
					{
						userList.Add(new
						{
							user.GatekeeperUserId,
							user.Name,
							user.Email,
							user.Groups
						});
					}
				}
				
				return Ok(userList);
			}
			catch (Exception)
			{ 
				return StatusCode(HttpStatusCode.ServiceUnavailable);
			}
		}
        [HttpPost]
        public async Task<IHttpActionResult> ShareCredential([FromBody] GuidListDto userIdList, Guid id, string token = null)
        {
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
			// An empty ID list is rejected before any database or server work.
			if(userIdList.Ids.Count < 1)
			{
				return BadRequest("No users selected to share with");
			}
			// The local check confirms ownership and that the credential is not itself shared, and
			// the context is disposed before the server call.
			using (var context = new GKDBContext())
			{
                GKCredential credential = await context.GKCredentials.FirstOrDefaultAsync(x => x.ID == id && x.UserID == Manager.Instance.CurrentUser.UserID);
				if (credential == null)
				{
					return NotFound();
				}
				if (credential.ParentCredentialId.HasValue)
				{
					return BadRequest("Cannot share a password that is shared with you");
				}
			}
            try
            {
                // Sharing happens on the server only; the local database is not changed here.
                if (!Manager.Instance.Server.ShareCredential(Manager.Instance.CurrentUser.UserID, id, userIdList.Ids))
                {
                    return StatusCode(HttpStatusCode.ServiceUnavailable);
                }
                return Ok();
            }
            catch
            {
                return StatusCode(HttpStatusCode.ServiceUnavailable);
            }
        }
        
		[HttpGet]
		public IHttpActionResult Features(string token = null)
		{
			// Returns a fixed list that lets clients find out which endpoints, credential types
			// and fields this controller supports.
			List<CredentialFeature> features = new List<CredentialFeature>();
			features.Add(new CredentialFeature { Key = "Endpoint", Value= "CreateCredentialsInBulk, DeleteCredentialsInBulk, ExportCredentials" });
			features.Add(new CredentialFeature { Key = "CredentialType", Value = "Web, Otp, Domain, AzureAD, WinLocal, MacLocal, Application, SecureNotes, BankAccount, CreditCard, Form" });
			features.Add(new CredentialFeature { Key = "Fields", Value = "Type, Username, Domain, Password, Data, Meta" });
			return Ok(features);
		}
		/// <summary>
		/// Serves as input for create and update and as output for export; Type is an int cast to
		/// CredentialType, and ID is a string that UpdateCredential parses with Guid.Parse.
		/// </summary>
		public class UpdateCredentialDto
		{
			public string ID { get; set; }
			public int Type { get; set; }
			public string Username { get; set; }
			public string Domain { get; set; }
			public string Password { get; set; }
			public string Data { get; set; }
			/// <summary>
			/// When true, create and update check the credentials with the native validator before
			/// storing them.
			/// </summary>
			public bool Validate { get; set; }
            public string Meta { get; set; }
		}

		public class GuidListDto
		{
			/// <summary>
			/// A public field, not a property; ShareCredential and DeleteCredentialsInBulk read it
			/// without a null check.
			/// </summary>
			public List<Guid> Ids;
		}

		public class CredentialFeature
		{ 
			public string Key { get; set; }
			public string Value { get; set; }
		}
	}
}
