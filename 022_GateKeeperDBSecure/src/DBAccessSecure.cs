/*
 * Provides async create, read, update and delete access to a set of entity collections held by one
 * GKDBAccess instance, which is built from the password given to the constructor. Generic helpers
 * find their collection through GetCollectionForType, and return a neutral result (default, empty,
 * false or 0) when the type has no collection. User methods store credentials and devices in their
 * own collections, linked by UserID. On write they stamp each child with its owner's ID and upsert
 * the children after the user; on read they can attach the children again. Bulk user, device,
 * credential and cached-logon methods work in chunks of BATCH_SIZE records.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure.Models;
using LiteDB;
using LiteDB.Async;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GateKeeper.DBSecure
{
    /// <summary>
    /// Every public method goes through the single _gkDbAccess instance, so all callers of one
    /// DBAccessSecure share the same collections. Boolean results mean "completed or nothing to do"
    /// more often than "something changed"; each method below states its own rule.
    /// </summary>
    public class DBAccessSecure
    {
        /// <summary>
        /// Holds every collection handle plus Reset and Close. It is set once in the constructor
        /// and read by every method.
        /// </summary>
        private readonly GKDBAccess _gkDbAccess;
        /// <summary>
        /// Chunk size for the batched loops. For example, 4500 records give loop starts i = 0, 2000
        /// and 4000, so the Skip/Take chunks hold 2000, 2000 and 500 records.
        /// </summary>
        private const int BATCH_SIZE = 2000;

        /// <summary>
        /// The password goes straight to GKDBAccess; no collection is touched here.
        /// </summary>
        public DBAccessSecure(string password)
        {
            _gkDbAccess = new GKDBAccess(password);
        }

        /// <summary>
        /// Matches T by exact type equality, in the order shown, to one of twelve collection
        /// properties. A type derived from a listed entity does not match and falls through to the
        /// error path. Because T equals the tested type whenever a branch is taken, the `as` cast
        /// converts the property to ILiteCollectionAsync&lt;T&gt;. Every generic helper below
        /// treats a null return as "type not stored".
        /// </summary>
        private ILiteCollectionAsync<T> GetCollectionForType<T>() where T : IGKEntity
        {
            if (typeof(T) == typeof(GKUser))    
                return _gkDbAccess.GKUserCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKDevice))
                return _gkDbAccess.GKDeviceCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKCredential))
                return _gkDbAccess.GKCredentialCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKSettings))
                return _gkDbAccess.GKSettingsCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKEvent))
                return _gkDbAccess.GKEventCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKLocalEvent))
                return _gkDbAccess.GKLocalEventCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKFailedLoginAttempt))
                return _gkDbAccess.GKFailedLoginAttemptCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKStats))
                return _gkDbAccess.GKStatsCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKPinSettings))
                return _gkDbAccess.GKPinSettingsCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKPwdMgrRules))
                return _gkDbAccess.GKPwdMgrRulesCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKAppFilter))
                return _gkDbAccess.GKAppFilterCollection as ILiteCollectionAsync<T>;
            if (typeof(T) == typeof(GKCachedLogon))
                return _gkDbAccess.GKCachedLogonCollection as ILiteCollectionAsync<T>;

            // A type with no mapping is logged here once per call and never raises. Callers turn
            // the null into default, empty, false or 0.
            LogHelper.Error($"GetCollectionForType: {typeof(T).Name} not found");
            return null;
        }

        /// <summary>
        /// Returns true once Reset finishes. Any exception thrown by Reset passes to the caller
        /// instead of producing false.
        /// </summary>
        public async Task<bool> ResetDatabase()
        {
            LogHelper.Info("DBAccess ResetDatabase");
            await _gkDbAccess.Reset();
            return true;
        }

        /// <summary>
        /// Passes on whatever Close reports, unchanged.
        /// </summary>
        public bool CloseConnection()
        {
            LogHelper.Info("DBAccess CloseConnection");
            return _gkDbAccess.Close();
        }

        #region Utility Functions

        /// <summary>
        /// Returns the first document that the all-documents query yields, or default when the
        /// collection is empty or T has no mapping. No predicate can be given.
        /// </summary>
        public async Task<T> SingleAsync<T>() where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            return collection == null ? default : await collection.FindOneAsync(Query.All());
        }

        /// <summary>
        /// A null predicate becomes a match-all lambda, so GetAsync&lt;T&gt;() with no argument
        /// returns the first stored document. It yields default (null for reference types) when
        /// nothing matches.
        /// </summary>
        public async Task<T> GetAsync<T>(Expression<Func<T, bool>> predicate = null) where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            return collection == null ? default : await collection.FindOneAsync(predicate ?? (x => true));
        }

        /// <summary>
        /// Skip 0 with limit int.MaxValue sets no cap, so the whole result set is loaded.
        /// </summary>
        public async Task<IEnumerable<T>> GetManyAsync<T>(Expression<Func<T, bool>> predicate = null) where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            return collection == null ? Enumerable.Empty<T>() : await collection.FindAsync(predicate ?? (x => true), 0, int.MaxValue);
        }

        public async Task<bool> AnyAsync<T>(Expression<Func<T, bool>> predicate = null) where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            return collection != null && await collection.ExistsAsync(predicate ?? (x => true));
        }

        public async Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate = null) where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            return collection == null ? 0 : await collection.CountAsync(predicate ?? (x => true));
        }

        /// <summary>
        /// All documents are loaded first and then cut to n in memory by LINQ Take. For example,
        /// with 50 stored and n = 10, all 50 are read and 10 returned. An n of zero or less yields
        /// an empty sequence.
        /// </summary>
        public async Task<IEnumerable<T>> TakeAsync<T>(int n) where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            return collection == null ? Enumerable.Empty<T>() : (await collection.FindAsync(x => true, 0, int.MaxValue)).Take(n);
        }

        /// <summary>
        /// A null object returns true without writing anything, while a type with no mapping
        /// returns false. So true here means "no failure", not "inserted".
        /// </summary>
        public async Task<bool> AddAsync<T>(T obj) where T : IGKEntity, new()
        {
            if (obj == null)
                return true;
            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.InsertAsync(obj);
            return true;
        }

        /// <summary>
        /// The check reads from objs once and InsertBulkAsync reads it again, so a lazily built
        /// sequence is evaluated twice. Null or empty input counts as success.
        /// </summary>
        public async Task<bool> AddRangeAsync<T>(IEnumerable<T> objs) where T : IGKEntity, new()
        {
            if (objs == null || !objs.Any())
                return true;
            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.InsertBulkAsync(objs);
            return true;
        }

        /// <summary>
        /// The bool from the collection's UpdateAsync is not checked. The method returns true
        /// whenever the call completes, whether or not a stored document had that ID.
        /// </summary>
        public async Task<bool> UpdateAsync<T>(T obj) where T : IGKEntity, new()
        {
            if (obj == null)
                return true;
            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.UpdateAsync(obj);
            return true;
        }

        /// <summary>
        /// Hands the whole sequence to one bulk UpdateAsync call with no batching. Only records
        /// whose IDs already exist are changed.
        /// </summary>
        public async Task<bool> UpdateManyAsync<T>(IEnumerable<T> objs) where T : IGKEntity, new()
        {
            if (objs == null || !objs.Any())
                return true;
            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.UpdateAsync(objs);
            return true;
        }

        /// <summary>
        /// Only obj.ID is used, so the other fields of obj do not affect which document is removed.
        /// </summary>
        public async Task<bool> DeleteAsync<T>(T obj) where T : IGKEntity, new()
        {
            if (obj == null)
                return true;
            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.DeleteAsync(obj.ID);
            return true;
        }

        /// <summary>
        /// Takes no input, so it returns false only for a type with no mapping, and empties that
        /// whole collection.
        /// </summary>
        public async Task<bool> DeleteAllAsync<T>() where T : IGKEntity, new()
        {
            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.DeleteAllAsync();
            return true;
        }

        /// <summary>
        /// The IDs are copied into a list before the query runs, so the delete predicate checks
        /// against a fixed set. For example, objects with IDs A, B and A delete the documents with
        /// ID A or B. A repeated ID has no further effect.
        /// </summary>
        public async Task<bool> DeleteRangeAsync<T>(IEnumerable<T> objs) where T : IGKEntity, new()
        {
            if (objs == null || !objs.Any())
                return true;
            var idList = objs.Select(x => x.ID).ToList();

            var collection = GetCollectionForType<T>();
            if (collection == null)
                return false;
            await collection.DeleteManyAsync(x => idList.Contains(x.ID));
            return true;
        }

        #endregion

        #region User Related Functions

        /// <summary>
        /// Writes Serial = -1 onto every stored user and saves them all in one UpdateAsync call. An
        /// empty collection returns true without a write.
        /// </summary>
        public async Task<bool> ResetUsersAsync()
        {
            if (_gkDbAccess.GKUserCollection == null)
                return false;
            var users = (await _gkDbAccess.GKUserCollection.FindAsync(x => true, 0, int.MaxValue)).ToList();
            if (!users.Any())
                return true;
            users.ForEach(user => user.Serial = -1);
            await _gkDbAccess.GKUserCollection.UpdateAsync(users);
            return true;
        }

        /// <summary>
        /// Unlike the generic AnyAsync, this reads the user collection directly and returns false
        /// when it is missing.
        /// </summary>
        public async Task<bool> AnyUserAsync(Expression<Func<GKUser, bool>> predicate = null)
        {
            if (_gkDbAccess.GKUserCollection == null)
                return false;
            return await _gkDbAccess.GKUserCollection.ExistsAsync(predicate ?? (x => true));
        }

        public async Task<int> CountUsersAsync(Expression<Func<GKUser, bool>> predicate = null)
        {
            if (_gkDbAccess.GKUserCollection == null)
                return 0;
            return await _gkDbAccess.GKUserCollection.CountAsync(predicate ?? (x => true));
        }

        /// <summary>
        /// Needs all three collections to exist even when neither include flag is set, and returns
        /// null otherwise. The first matching user gets its Credentials and/or Devices lists
        /// replaced by every record whose UserID equals the user's ID. Lists whose flag is false
        /// are left as loaded.
        /// </summary>
        public async Task<GKUser> GetUserAsync(Expression<Func<GKUser, bool>> predicate = null, bool includeCredentials = false, bool includeDevices = false)
        {
            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return null;

            var user = await _gkDbAccess.GKUserCollection.FindOneAsync(predicate ?? (x => true));
            if (user == null)
                return null;

            // Get related credentials if requested
            if (includeCredentials)
            {
                var credentialsResult = await _gkDbAccess.GKCredentialCollection.FindAsync(x => x.UserID == user.ID, 0, int.MaxValue);
                user.Credentials = credentialsResult.ToList();
            }

            // Get related devices if requested
            if (includeDevices)
            {
                var devicesResult = await _gkDbAccess.GKDeviceCollection.FindAsync(x => x.UserID == user.ID, 0, int.MaxValue);
                user.Devices = devicesResult.ToList();
            }

            return user;
        }

        /// <summary>
        /// Child data is loaded with one full scan per child collection instead of one query per
        /// user. Each user's list is then filtered in memory. For example, 3 users and 10
        /// credentials give 30 UserID comparisons but only one credential query.
        /// </summary>
        public async Task<IEnumerable<GKUser>> GetUsersAsync(Expression<Func<GKUser, bool>> predicate = null, bool includeCredentials = false, bool includeDevices = false)
        {
            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return Enumerable.Empty<GKUser>();

            var users = await _gkDbAccess.GKUserCollection.FindAsync(predicate ?? (x => true), 0, int.MaxValue);
            if (users == null)
                return Enumerable.Empty<GKUser>();

            // Batch load related data to avoid N+1 query problem
            if (includeCredentials)
            {
                var allCredentialsResult = await _gkDbAccess.GKCredentialCollection.FindAsync(x => true, 0, int.MaxValue);
                foreach (var user in users)
                {
                    // Each user receives its own new list, so users never share one list instance.
                    user.Credentials = allCredentialsResult.Where(x => x.UserID == user.ID).ToList();
                }
            }

            if (includeDevices)
            {
                var allDevicesResult = await _gkDbAccess.GKDeviceCollection.FindAsync(x => true, 0, int.MaxValue);
                foreach (var user in users)
                {
                    user.Devices = allDevicesResult.Where(x => x.UserID == user.ID).ToList();
                }
            }

            return users.ToList();
        }

        /// <summary>
        /// Empty input returns false here, while the generic helpers return true. Each batch first
        /// updates the user documents and then upserts their children. Children that are stored but
        /// missing from a user's lists are left in place, because nothing is deleted.
        /// </summary>
        public async Task<bool> UpdateUsersAsync(IEnumerable<GKUser> users)
        {
            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return false;
            if (!users.Any())
                return false;

            // Process in batches
            var usersToUpdate = users.ToList();
            // Users, then credentials, then devices are written in turn for each batch. If a later
            // batch throws, the earlier batches are already saved.
            for (int i = 0; i < usersToUpdate.Count; i += BATCH_SIZE)
            {
                // Skip(i) walks the list from the start on every pass, which costs more as i
                // grows. The result is still the slice from i to i + BATCH_SIZE - 1.
                var batch = usersToUpdate.Skip(i).Take(BATCH_SIZE).ToList();

                // batch update users
                await _gkDbAccess.GKUserCollection.UpdateAsync(batch);

                var allCredentials = new List<GKCredential>();
                var allDevices = new List<GKDevice>();

                foreach (var user in batch)
                {
                    if (user.Credentials != null && user.Credentials.Any())
                    {
                        foreach (var credential in user.Credentials)
                        {
                            // The child's UserID is overwritten with its owner's ID, which changes
                            // the caller's objects as well. A child moved between users therefore
                            // follows the list it appears in.
                            credential.UserID = user.ID;
                            allCredentials.Add(credential);
                        }
                    }

                    if (user.Devices != null && user.Devices.Any())
                    {
                        foreach (var device in user.Devices)
                        {
                            device.UserID = user.ID;
                            allDevices.Add(device);
                        }
                    }
                }

                // The upsert inserts children that are new and updates ones that already exist, so
                // new credentials can be added through an update.
                if (allCredentials.Any())
                {
                    await _gkDbAccess.GKCredentialCollection.UpsertAsync(allCredentials);
                }

                if (allDevices.Any())
                {
                    await _gkDbAccess.GKDeviceCollection.UpsertAsync(allDevices);
                }
            }

            return true;
        }

        /// <summary>
        /// The user document is saved with UpdateAsync, so this returns false and writes no
        /// children when no stored user has this ID. Use AddUserAsync for users that are new.
        /// Children are linked and upserted the same way as in UpdateUsersAsync.
        /// </summary>
        public async Task<bool> UpdateUserAsync(GKUser user)
        {
            if (user == null)
                return false;
            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return false;
            // Only this single-user update looks at the bool that UpdateAsync returns; the batch
            // version does not.
            if (!await _gkDbAccess.GKUserCollection.UpdateAsync(user))
                return false;

            var allCredentials = new List<GKCredential>();
            var allDevices = new List<GKDevice>();

            if (user.Credentials != null && user.Credentials.Any())
            {
                foreach (var credential in user.Credentials)
                {
                    credential.UserID = user.ID;
                    allCredentials.Add(credential);
                }
            }

            if (user.Devices != null && user.Devices.Any())
            {
                foreach (var device in user.Devices)
                {
                    device.UserID = user.ID;
                    allDevices.Add(device);
                }
            }

            if (allCredentials.Any())
            {
                await _gkDbAccess.GKCredentialCollection.UpsertAsync(allCredentials);
            }

            if (allDevices.Any())
            {
                await _gkDbAccess.GKDeviceCollection.UpsertAsync(allDevices);
            }

            return true;
        }

        /// <summary>
        /// UpsertAsync lets this also overwrite a user that already exists with the same ID, rather
        /// than failing on it. The user is written first, and its ID is then copied onto each
        /// credential and device before they are upserted.
        /// </summary>
        public async Task<bool> AddUserAsync(GKUser user)
        {
            if (user == null)
                return false;
            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return false;

            await _gkDbAccess.GKUserCollection.UpsertAsync(user);

            var allCredentials = new List<GKCredential>();
            var allDevices = new List<GKDevice>();

            if (user.Credentials != null && user.Credentials.Any())
            {
                foreach (var credential in user.Credentials)
                {
                    credential.UserID = user.ID;
                    allCredentials.Add(credential);
                }
            }

            if (user.Devices != null && user.Devices.Any())
            {
                foreach (var device in user.Devices)
                {
                    device.UserID = user.ID;
                    allDevices.Add(device);
                }
            }

            if (allCredentials.Any())
            {
                await _gkDbAccess.GKCredentialCollection.UpsertAsync(allCredentials);
            }

            if (allDevices.Any())
            {
                await _gkDbAccess.GKDeviceCollection.UpsertAsync(allDevices);
            }

            return true;
        }

        /// <summary>
        /// Null or empty input returns false. Each batch is upserted with the same layout as
        /// UpdateUsersAsync, so existing IDs are overwritten and new ones inserted.
        /// </summary>
        public async Task<bool> AddUsersAsync(IEnumerable<GKUser> users)
        {
            if (users == null || !users.Any())
                return false;

            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return false;

            // Process the users in batches
            var usersToAdd = users.ToList();

            for (int i = 0; i < usersToAdd.Count; i += BATCH_SIZE)
            {
                var batch = usersToAdd.Skip(i).Take(BATCH_SIZE).ToList();
                // One upsert call covers up to BATCH_SIZE users. For example, 2500 users give two
                // calls, with 2000 and 500 users.
                await _gkDbAccess.GKUserCollection.UpsertAsync(batch);

                // Collect all credentials and devices for batch upsert
                var allCredentials = new List<GKCredential>();
                var allDevices = new List<GKDevice>();

                foreach (var user in batch)
                {
                    if (user.Credentials != null && user.Credentials.Any())
                    {
                        foreach (var credential in user.Credentials)
                        {
                            credential.UserID = user.ID;
                            allCredentials.Add(credential);
                        }
                    }

                    if (user.Devices != null && user.Devices.Any())
                    {
                        foreach (var device in user.Devices)
                        {
                            device.UserID = user.ID;
                            allDevices.Add(device);
                        }
                    }
                }

                if (allCredentials.Any())
                {
                    await _gkDbAccess.GKCredentialCollection.UpsertAsync(allCredentials);
                }

                if (allDevices.Any())
                {
                    await _gkDbAccess.GKDeviceCollection.UpsertAsync(allDevices);
                }
            }

            return true;
        }

        /// <summary>
        /// Each batch removes the credentials and devices owned by its IDs before the users
        /// themselves. If a batch stops partway, the store may hold users without children, but not
        /// children whose user was already deleted. Null or empty ids return true.
        /// </summary>
        public async Task<bool> DeleteUsersAsync(IEnumerable<Guid> ids)
        {
            if (ids == null || !ids.Any())
                return true;

            if (_gkDbAccess.GKUserCollection == null || _gkDbAccess.GKCredentialCollection == null || _gkDbAccess.GKDeviceCollection == null)
                return false;

            var idsToDelete = ids.ToList();
            for (int i = 0; i < idsToDelete.Count; i += BATCH_SIZE)
            {
                var batch = idsToDelete.Skip(i).Take(BATCH_SIZE).ToList();

                // The batch list is captured by the predicate, so each DeleteManyAsync matches
                // only the children of the current chunk's user IDs.
                await _gkDbAccess.GKCredentialCollection.DeleteManyAsync(x => batch.Contains(x.UserID));
                await _gkDbAccess.GKDeviceCollection.DeleteManyAsync(x => batch.Contains(x.UserID));
                await _gkDbAccess.GKUserCollection.DeleteManyAsync(x => batch.Contains(x.ID));
            }
            return true;
        }

        #endregion

        #region Device Related Functions

        /// <summary>
        /// Upsert means an unknown ID creates a new device instead of being ignored.
        /// </summary>
        public async Task<bool> UpdateDeviceAsync(GKDevice device)
        {
            if (device == null)
                return false;
            if (_gkDbAccess.GKDeviceCollection == null)
                return false;

            await _gkDbAccess.GKDeviceCollection.UpsertAsync(device);
            return true;
        }

        /// <summary>
        /// With includeUser, the owner is found by matching device.UserID to user ID and set on
        /// device.GKUser. It is null when no such user exists.
        /// </summary>
        public async Task<GKDevice> GetDeviceAsync(Expression<Func<GKDevice, bool>> predicate = null, bool includeUser = false)
        {
            if (_gkDbAccess.GKDeviceCollection == null)
                return null;

            var device = await _gkDbAccess.GKDeviceCollection.FindOneAsync(predicate ?? (x => true));
            if (device == null)
                return null;

            if (includeUser)
            {
                var userData = await _gkDbAccess.GKUserCollection.FindOneAsync(x => x.ID == device.UserID);
                device.GKUser = userData;
            }

            return device;
        }

        /// <summary>
        /// The result is materialised with ToList, so callers get a fixed list and no further
        /// database reads.
        /// </summary>
        public async Task<IEnumerable<GKDevice>> GetDevicesAsync(Expression<Func<GKDevice, bool>> predicate = null)
        {
            if (_gkDbAccess.GKDeviceCollection == null)
                return Enumerable.Empty<GKDevice>();

            return (await _gkDbAccess.GKDeviceCollection.FindAsync(predicate ?? (x => true), 0, int.MaxValue)).ToList();
        }

        public async Task<bool> AnyDeviceAsync(Expression<Func<GKDevice, bool>> predicate = null)
        {
            if (_gkDbAccess.GKDeviceCollection == null)
                return false;
            return await _gkDbAccess.GKDeviceCollection.ExistsAsync(predicate ?? (x => true));
        }

        public async Task<int> CountDevicesAsync(Expression<Func<GKDevice, bool>> predicate = null)
        {
            if (_gkDbAccess.GKDeviceCollection == null)
                return 0;
            return await _gkDbAccess.GKDeviceCollection.CountAsync(predicate ?? (x => true));
        }

        /// <summary>
        /// Deletes by ID only; a null device counts as success.
        /// </summary>
        public async Task<bool> DeleteDeviceAsync(GKDevice device)
        {
            if (device == null)
                return true;

            await _gkDbAccess.GKDeviceCollection.DeleteAsync(device.ID);
            return true;
        }

        /// <summary>
        /// Each pass removes up to BATCH_SIZE devices with one DeleteManyAsync. For example, 4100
        /// devices take three calls. The cast reads ID through the IGKEntity interface.
        /// </summary>
        public async Task<bool> DeleteDevicesAsync(List<GKDevice> devices)
        {
            if (devices == null || !devices.Any())
                return true;

            // Process in batches
            var idList = devices.Select(d => (d as IGKEntity).ID).ToList();
            for (int i = 0; i < idList.Count; i += BATCH_SIZE)
            {
                var batch = idList.Skip(i).Take(BATCH_SIZE).ToList();
                await _gkDbAccess.GKDeviceCollection.DeleteManyAsync(x => batch.Contains(x.ID));
            }
            return true;
        }

        #endregion

        #region Credential Related Functions

        /// <summary>
        /// Upserts, so one call serves both adding and changing a credential.
        /// </summary>
        public async Task<bool> UpdateCredentialAsync(GKCredential credential)
        {
            if (credential == null)
                return false;
            if (_gkDbAccess.GKCredentialCollection == null)
                return false;

            await _gkDbAccess.GKCredentialCollection.UpsertAsync(credential);
            return true;
        }

        /// <summary>
        /// Attaches the owning user through cred.UserID, as GetDeviceAsync does.
        /// </summary>
        public async Task<GKCredential> GetCredentialAsync(Expression<Func<GKCredential, bool>> predicate = null, bool includeUser = false)
        {
            if (_gkDbAccess.GKCredentialCollection == null)
                return null;

            var cred = await _gkDbAccess.GKCredentialCollection.FindOneAsync(predicate ?? (x => true));
            if (cred == null)
                return null;

            if (includeUser)
            {
                var userData = await _gkDbAccess.GKUserCollection.FindOneAsync(x => x.ID == cred.UserID);
                cred.GKUser = userData;
            }

            return cred;
        }

        public async Task<IEnumerable<GKCredential>> GetCredentialsAsync(Expression<Func<GKCredential, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCredentialCollection == null)
                return Enumerable.Empty<GKCredential>();

            return (await _gkDbAccess.GKCredentialCollection.FindAsync(predicate ?? (x => true), 0, int.MaxValue)).ToList();
        }

        public async Task<bool> AnyCredentialAsync(Expression<Func<GKCredential, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCredentialCollection == null)
                return false;
            return await _gkDbAccess.GKCredentialCollection.ExistsAsync(predicate ?? (x => true));
        }

        public async Task<int> CountCredentialsAsync(Expression<Func<GKCredential, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCredentialCollection == null)
                return 0;
            return await _gkDbAccess.GKCredentialCollection.CountAsync(predicate ?? (x => true));
        }
        public async Task<bool> DeleteCredentialAsync(GKCredential credential)
        {
            if (credential == null)
                return true;

            await _gkDbAccess.GKCredentialCollection.DeleteAsync(credential.ID);
            return true;
        }

        /// <summary>
        /// Same chunked delete-by-ID loop as DeleteDevicesAsync, run against the credential
        /// collection.
        /// </summary>
        public async Task<bool> DeleteCredentialsAsync(List<GKCredential> credentials)
        {
            if (credentials == null || !credentials.Any())
                return true;

            // Process in batches
            var idList = credentials.Select(d => (d as IGKEntity).ID).ToList();
            for (int i = 0; i < idList.Count; i += BATCH_SIZE)
            {
                var batch = idList.Skip(i).Take(BATCH_SIZE).ToList();
                await _gkDbAccess.GKCredentialCollection.DeleteManyAsync(x => batch.Contains(x.ID));
            }

            return true;
        }

        #endregion

        #region Special Query Functions

        /// <summary>
        /// The query keeps only devices whose Type is in deviceTypes. The hash is then compared
        /// byte by byte with SequenceEqual, because array == would compare references. Devices with
        /// no PINHash are skipped. Every match is returned, so one hash can yield more than one
        /// device. A null pinHash gives an empty result and a warning.
        /// </summary>
        public async Task<IEnumerable<GKDevice>> PINHashCheckAsync(byte[] pinHash, List<DeviceType> deviceTypes)
        {
            if (pinHash == null)
            {
                LogHelper.Warn("PinHash is null");
                return Enumerable.Empty<GKDevice>();
            }

            // Filter devices in C# rather than trying to use nested LINQ expressions
            var devices = await GetDevicesAsync(x => deviceTypes.Contains(x.Type));

            return devices.Where(x => x.PINHash != null && x.PINHash.SequenceEqual(pinHash)).ToList();
        }

        /// <summary>
        /// Loads every user and compares RecoveryHash byte by byte in memory. If several users
        /// share a hash, the first one in scan order is returned. Credentials and devices are
        /// attached by UserID as in GetUserAsync.
        /// </summary>
        public async Task<GKUser> GetUserWithRecoveryCodeAsync(byte[] recoveryHash, bool includeCredentials = false, bool includeDevices = false)
        {
            if (_gkDbAccess.GKUserCollection == null || recoveryHash == null)
                return null;

            // Load all users
            var usersResult = await _gkDbAccess.GKUserCollection.FindAsync(x => true, 0, int.MaxValue);

            if (!usersResult.Any())
                return null;

            // Find exact match in memory
            var matchedUser = usersResult.FirstOrDefault(x => x.RecoveryHash != null && x.RecoveryHash.SequenceEqual(recoveryHash));
            if (matchedUser == null)
                return null;

            // Additional data if needed
            if (includeCredentials)
            {
                var credentialsResult = await _gkDbAccess.GKCredentialCollection.FindAsync(x => x.UserID == matchedUser.ID, 0, int.MaxValue);
                matchedUser.Credentials = credentialsResult.ToList();
            }

            if (includeDevices)
            {
                var devicesResult = await _gkDbAccess.GKDeviceCollection.FindAsync(x => x.UserID == matchedUser.ID, 0, int.MaxValue);
                matchedUser.Devices = devicesResult.ToList();
            }

            return matchedUser;
        }

        #endregion

        #region CachedLogon Related Functions

        /// <summary>
        /// Upserts, so a cached logon with a new ID is inserted and one with a known ID is
        /// replaced.
        /// </summary>
        public async Task<bool> UpdateCachedLogonAsync(GKCachedLogon cachedLogon)
        {
            if (cachedLogon == null)
                return false;
            if (_gkDbAccess.GKCachedLogonCollection == null)
                return false;

            await _gkDbAccess.GKCachedLogonCollection.UpsertAsync(cachedLogon);
            return true;
        }

        /// <summary>
        /// With no predicate this returns the first stored cached logon, or null when there is
        /// none.
        /// </summary>
        public async Task<GKCachedLogon> GetCachedLogonAsync(Expression<Func<GKCachedLogon, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCachedLogonCollection == null)
                return null;

            return await _gkDbAccess.GKCachedLogonCollection.FindOneAsync(predicate ?? (x => true));
        }

        public async Task<IEnumerable<GKCachedLogon>> GetCachedLogonsAsync(Expression<Func<GKCachedLogon, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCachedLogonCollection == null)
                return Enumerable.Empty<GKCachedLogon>();

            return (await _gkDbAccess.GKCachedLogonCollection.FindAsync(predicate ?? (x => true), 0, int.MaxValue)).ToList();
        }

        public async Task<bool> AnyCachedLogonAsync(Expression<Func<GKCachedLogon, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCachedLogonCollection == null)
                return false;
            return await _gkDbAccess.GKCachedLogonCollection.ExistsAsync(predicate ?? (x => true));
        }

        public async Task<int> CountCachedLogonsAsync(Expression<Func<GKCachedLogon, bool>> predicate = null)
        {
            if (_gkDbAccess.GKCachedLogonCollection == null)
                return 0;
            return await _gkDbAccess.GKCachedLogonCollection.CountAsync(predicate ?? (x => true));
        }

        /// <summary>
        /// Unlike the device and credential deletes, this returns false when the collection is
        /// missing; a null argument still returns true.
        /// </summary>
        public async Task<bool> DeleteCachedLogonAsync(GKCachedLogon cachedLogon)
        {
            if (cachedLogon == null)
                return true;
            if (_gkDbAccess.GKCachedLogonCollection == null)
                return false;

            await _gkDbAccess.GKCachedLogonCollection.DeleteAsync(cachedLogon.ID);
            return true;
        }

        /// <summary>
        /// The collection check comes after the empty-input check, so an empty list returns true
        /// even if the collection is missing. Deletes then run in chunks of BATCH_SIZE IDs.
        /// </summary>
        public async Task<bool> DeleteCachedLogonsAsync(List<GKCachedLogon> cachedLogons)
        {
            if (cachedLogons == null || !cachedLogons.Any())
                return true;

            if (_gkDbAccess.GKCachedLogonCollection == null)
                return false;

            var idList = cachedLogons.Select(d => d.ID).ToList();
            for (int i = 0; i < idList.Count; i += BATCH_SIZE)
            {
                var batch = idList.Skip(i).Take(BATCH_SIZE).ToList();
                await _gkDbAccess.GKCachedLogonCollection.DeleteManyAsync(x => batch.Contains(x.ID));
            }
            return true;
        }

        #endregion
    }
}
