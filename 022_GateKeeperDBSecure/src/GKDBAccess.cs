/*
 * Opens the password-protected LiteDB file in the machine-wide application data folder and exposes
 * one typed async collection per stored model. The constructor builds the path and the connection,
 * then runs Initialize. Initialize binds every collection property, creates indexes once per
 * database file and seeds default rows. A document in _Meta records that the indexes were created.
 * The collection properties are null until CreateCollections has run. Reset drops every collection
 * and repeats the same initialization, and Close disposes the database handle that all the
 * collections share.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure.Models;
using LiteDB;
using LiteDB.Async;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GateKeeper.DBSecure
{
    public class GKDBAccess
    {
        /// <summary>
        /// Single database handle behind every collection below; disposing it in Close ends all of
        /// them together.
        /// </summary>
        private readonly LiteDatabaseAsync _database;

        /// <summary>
        /// Each collection property is assigned in CreateCollections and assigned again by Reset;
        /// the private setters stop callers from swapping them out.
        /// </summary>
        public ILiteCollectionAsync<GKUser> GKUserCollection { get; private set; }
        public ILiteCollectionAsync<GKDevice> GKDeviceCollection { get; private set; }
        public ILiteCollectionAsync<GKCredential> GKCredentialCollection { get; private set; }
        public ILiteCollectionAsync<GKSettings> GKSettingsCollection { get; private set; }
        public ILiteCollectionAsync<GKPinSettings> GKPinSettingsCollection { get; private set; }
        public ILiteCollectionAsync<GKEvent> GKEventCollection { get; private set; }
        public ILiteCollectionAsync<GKLocalEvent> GKLocalEventCollection { get; private set; }
        public ILiteCollectionAsync<GKFailedLoginAttempt> GKFailedLoginAttemptCollection { get; private set; }
        public ILiteCollectionAsync<GKStats> GKStatsCollection { get; private set; }
        public ILiteCollectionAsync<GKPwdMgrRules> GKPwdMgrRulesCollection { get; private set; }
        public ILiteCollectionAsync<GKAppFilter> GKAppFilterCollection { get; private set; }
        public ILiteCollectionAsync<GKCachedLogon> GKCachedLogonCollection { get; private set; }

        /// <summary>
        /// These strings are the stored collection names, read by both CreateCollections and Reset.
        /// Renaming one points this class at a new, empty collection and leaves the old rows out of
        /// its reach.
        /// </summary>
        public readonly string GKUsersCollectionName = "GKUser";
        public readonly string GKDevicesCollectionName = "GKDevice";
        public readonly string GKCredentialsCollectionName = "GKCredential";
        public readonly string GKSettingsCollectionName = "GKSettings";
        public readonly string GKPinSettingsCollectionName = "GKPinSettings";
        public readonly string GKEventsCollectionName = "GKEvent";
        public readonly string GKLocalEventsCollectionName = "GKLocalEvent";
        public readonly string GKFailedLoginAttemptsCollectionName = "GKFailedLoginAttempt";
        public readonly string GKStatsCollectionName = "GKStats";
        public readonly string GKPwdMgrRulesCollectionName = "GKPwdMgrRules";
        public readonly string GKAppFiltersCollectionName = "GKAppFilter";
        public readonly string GKCachedLogonsCollectionName = "GKCachedLogon";
        public readonly string MetaCollectionName = "_Meta";

        /// <summary>
        /// Untyped collection for bookkeeping documents keyed by string, such as the IndexesCreated
        /// marker.
        /// </summary>
        private ILiteCollectionAsync<BsonDocument> MetaCollection;

        /// <summary>
        /// Default filters that EnsureAppFilters adds when they are missing. Executable entries
        /// hold a file name and Location entries hold a folder path. The instances are built once
        /// per GKDBAccess, so each keeps the same Guid every time it is seeded from this object.
        /// </summary>
        private readonly List<GKAppFilter> appFiltersList = new List<GKAppFilter>()
        {
            new GKAppFilter{ Value = "gatekeeper.connectuser.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.isactive.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.locker.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.screenlock.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.switchuser.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.emailprompt.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.appdock.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.setup.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.client.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.rdplauncher.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.oktaaccess.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.adupdate.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.hubidpsession.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.monitor.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.nativemessaging.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "gatekeeper.msal.windows.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "chrome.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "msedge.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "iexplore.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = "firefox.exe", Type  = AppFilterType.Executable },
            new GKAppFilter{ Value = @"c:\windows", Type  = AppFilterType.Location },
            new GKAppFilter{ Value = @"c:\Program Files (x86)\Brightmoor Software\GateKeeper Client", Type  = AppFilterType.Location },
            new GKAppFilter{ Value = @"c:\Program Files (x86)\Brightmoor Software\GateKeeper Monitor", Type  = AppFilterType.Location },
            new GKAppFilter{ Value = @"c:\Program Files (x86)\Brightmoor Software\GateKeeper Okta Access", Type  = AppFilterType.Location },
            new GKAppFilter{ Value = @"c:\Program Files\Brightmoor Software\GateKeeper MSAL", Type  = AppFilterType.Location },
            new GKAppFilter{ Value = @"c:\Program Files\Brightmoor Software\GateKeeper RDP Launcher", Type  = AppFilterType.Location },
        };

        public GKDBAccess(string password)
        {
            // Because the file is in the machine-wide application data folder, every user and
            // process on the machine opens the same database.
            string commonAppData           = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string gateKeeperSqliteDbFile  = (Path.Combine(commonAppData, "GateKeeper", "Secure", "gkdb.db"));
            // CreateDirectory makes any missing folders in the chain and does nothing if they
            // already exist, so the folder is in place before LiteDB creates the file.
            Directory.CreateDirectory(Path.GetDirectoryName(gateKeeperSqliteDbFile));

            // With a Password in the connection string, LiteDB encrypts the file, and the same
            // password has to be supplied every time an existing file is opened.
            _database = new LiteDatabaseAsync($"Filename={gateKeeperSqliteDbFile};Password={password};");
            // A constructor cannot await, so Initialize is handed to AsyncHelper.RunSync. The
            // collection properties are only usable after Initialize has run.
            AsyncHelper.RunSync(() => Initialize());
        }

        private LiteDatabaseAsync Connection => _database;

        /// <summary>
        /// Getting a collection handle by name writes nothing to the file. The return value is
        /// always true and Initialize ignores it.
        /// </summary>
        private bool CreateCollections()
        {
            GKUserCollection                = Connection.GetCollection<GKUser>                                      (GKUsersCollectionName);
            GKDeviceCollection              = Connection.GetCollection<GKDevice>                                    (GKDevicesCollectionName);
            GKCredentialCollection          = Connection.GetCollection<GKCredential>                                (GKCredentialsCollectionName);
            GKSettingsCollection            = Connection.GetCollection<GKSettings>                                  (GKSettingsCollectionName);
            GKPinSettingsCollection         = Connection.GetCollection<GKPinSettings>                               (GKPinSettingsCollectionName);
            GKEventCollection               = Connection.GetCollection<GKEvent>                                     (GKEventsCollectionName);
            GKLocalEventCollection          = Connection.GetCollection<GKLocalEvent>                                (GKLocalEventsCollectionName);
            GKFailedLoginAttemptCollection  = Connection.GetCollection<GKFailedLoginAttempt>                        (GKFailedLoginAttemptsCollectionName);
            GKStatsCollection               = Connection.GetCollection<GKStats>                                     (GKStatsCollectionName);
            GKPwdMgrRulesCollection         = Connection.GetCollection<GKPwdMgrRules>                               (GKPwdMgrRulesCollectionName);
            GKAppFilterCollection           = Connection.GetCollection<GKAppFilter>                                 (GKAppFiltersCollectionName);
            GKCachedLogonCollection         = Connection.GetCollection<GKCachedLogon>                               (GKCachedLogonsCollectionName);
            MetaCollection                  = Connection.GetCollection<BsonDocument>                                (MetaCollectionName);
            return true;
        }

        private async Task CreateIndices()
        {
            // Indexes are built once per database file, and a stored IndexesCreated document skips
            // this step on later starts. An index added below therefore reaches an existing file
            // only after Reset drops _Meta.
            if (await MetaCollection.FindByIdAsync("IndexesCreated") != null)
                return;

            // The second argument false makes each index non-unique, so duplicate Email or UserID
            // values are still accepted.
            await GKUserCollection.EnsureIndexAsync                       (x => x.ID, false);
            await GKUserCollection.EnsureIndexAsync                       (x => x.Email, false);

            await GKDeviceCollection.EnsureIndexAsync                     (x => x.ID, false);
            await GKDeviceCollection.EnsureIndexAsync                     (x => x.UserID, false);
            await GKDeviceCollection.EnsureIndexAsync                     (x => x.DeviceID, false);

            await GKCredentialCollection.EnsureIndexAsync                 (x => x.ID, false);
            await GKCredentialCollection.EnsureIndexAsync                 (x => x.UserID, false);

            await GKSettingsCollection.EnsureIndexAsync                   (x => x.ID, false);

            await GKPinSettingsCollection.EnsureIndexAsync                (x => x.ID, false);

            await GKEventCollection.EnsureIndexAsync                      (x => x.ID, false);

            await GKLocalEventCollection.EnsureIndexAsync                 (x => x.ID, false);

            await GKFailedLoginAttemptCollection.EnsureIndexAsync         (x => x.ID, false);

            await GKStatsCollection.EnsureIndexAsync                      (x => x.ID, false);

            await GKPwdMgrRulesCollection.EnsureIndexAsync                (x => x.ID, false);

            await GKAppFilterCollection.EnsureIndexAsync                  (x => x.ID, false);
            await GKCachedLogonCollection.EnsureIndexAsync                (x => x.ID, false);

            // The marker is written only after every index call has finished. If any step throws,
            // the next start runs them all again, and EnsureIndexAsync accepts an index that
            // already exists.
            await MetaCollection.UpsertAsync("IndexesCreated", new BsonDocument { ["CreatedOn"] = DateTime.UtcNow });
        }

        private async Task Initialize()
        {
            try
            {
                // Order matters: CreateIndices and ValidateDefaultData use the collection
                // properties that CreateCollections assigns.
                CreateCollections();
                await CreateIndices();
                await ValidateDefaultData();
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so the constructor or Reset receives
                // it.
                LogHelper.Error(ex, "DBAccess.Initialize");
                throw;
            }
        }

        private async Task ValidateDefaultData()
        {
            // Settings, PIN settings, stats and password-manager rules each get one
            // default-constructed document, but only when their collection is empty. A collection
            // that already has rows is left untouched, so a second row is never added here.
            if ((await GKSettingsCollection.CountAsync()) == 0)
            {
                await GKSettingsCollection.InsertAsync(new GKSettings());
            }

            if ((await GKPinSettingsCollection.CountAsync()) == 0)
            {
                await GKPinSettingsCollection.InsertAsync(new GKPinSettings());
            }

            if ((await GKStatsCollection.CountAsync()) == 0)
            {
                await GKStatsCollection.InsertAsync(new GKStats());
            }

            if ((await GKPwdMgrRulesCollection.CountAsync()) == 0)
            {
                await GKPwdMgrRulesCollection.InsertAsync(new GKPwdMgrRules());
            }

            await EnsureAppFilters();
        }

        private async Task EnsureAppFilters()
        {
            try
            {
                // Fetch existing filters and build a set of Type:Value keys
                var existing = await GKAppFilterCollection.FindAsync(x => true);
                // The comparer ignores case. For example, a stored Location row with value
                // C:\WINDOWS gives the key Location:C:\WINDOWS, which matches the default
                // Location:c:\windows, so that default is not inserted again.
                var existingSet = new HashSet<string>(
                    existing.Select(f => $"{f.Type}:{f.Value}"), StringComparer.OrdinalIgnoreCase);

                // Insert defaults that don't already exist (by Type + Value)
                var toInsert = new List<GKAppFilter>();
                foreach (var filter in appFiltersList)
                {
                    // Interpolation writes the enum name, so a key looks like
                    // Executable:chrome.exe. A default counts as present only when both Type and
                    // Value match.
                    var key = $"{filter.Type}:{filter.Value}";
                    if (!existingSet.Contains(key))
                    {
                        toInsert.Add(filter);
                    }
                }

                if (toInsert.Count > 0)
                {
                    await GKAppFilterCollection.InsertBulkAsync(toInsert);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so initialization still succeeds and keeps
                // whatever filters were already stored.
                LogHelper.Error("EnsureAppFilters failed::" + ex.Message);
            }
        }

        public bool Close()
        {
            // Disposing releases the database file; the return value is always true.
            _database.Dispose();
            return true;
        }

        public async Task Reset()
        {
            try
            {
                // Every collection is dropped, including _Meta, so the index marker goes as well.
                // Initialize then rebuilds the indexes and the default rows, and all other stored
                // data is lost.
                await Connection.DropCollectionAsync(GKUsersCollectionName);
                await Connection.DropCollectionAsync(GKDevicesCollectionName);
                await Connection.DropCollectionAsync(GKCredentialsCollectionName);
                await Connection.DropCollectionAsync(GKSettingsCollectionName);
                await Connection.DropCollectionAsync(GKPinSettingsCollectionName);
                await Connection.DropCollectionAsync(GKEventsCollectionName);
                await Connection.DropCollectionAsync(GKLocalEventsCollectionName);
                await Connection.DropCollectionAsync(GKFailedLoginAttemptsCollectionName);
                await Connection.DropCollectionAsync(GKStatsCollectionName);
                await Connection.DropCollectionAsync(GKPwdMgrRulesCollectionName);
                await Connection.DropCollectionAsync(GKAppFiltersCollectionName);
                await Connection.DropCollectionAsync(MetaCollectionName);
                await Connection.DropCollectionAsync(GKCachedLogonsCollectionName);

                // Initialize assigns fresh handles to every collection property before it seeds
                // again.
                await Initialize();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
