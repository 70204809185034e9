/*
 * Resets the local secure database and reloads its settings, pin settings and stats into the
 * objects held by the shared app context. The private properties read through the context on every
 * access, so they always reflect what the context currently holds. After the reset, the server
 * host and port are taken again from the registry, the sync serials and users are reset, and the
 * hub connection, if any, is pointed at the new address. The last step saves the settings.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using GateKeeper.Registry;
using System;
using System.Reflection;
using static GateKeeper.Common.LogHelper;

namespace GateKeeper.Core
{
    public class DBManager
    {
        private readonly IAppContext _context;
        public DBManager(IAppContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Each of these properties reads the context on every access, so if the context swaps an
        /// instance, the next access sees the new one.
        /// </summary>
        private DBAccessSecure DBAccessSecure { get { return _context.DBAccessSecure; } }
        private GKSettings CurrentSettings { get { return _context.CurrentSettings; } }
        private GKPinSettings CurrentPinSettings { get { return _context.CurrentPinSettings; } }
        private HubAccess.ServerSync Server { get { return _context.Server; } }
        private GKStats CurrentStats { get { return _context.CurrentStats; } }

        /// <summary>
        /// This event will reset all the sync serials
        /// <para>Main Serial will start syncing from the first entry</para>
        /// </summary>
        internal bool ResetDatabaseSerials(bool resetUsers = false)
        {
            CurrentSettings.Serial = -1;//Reset main serial count, so that it syncs all the events from the beginning
            // Blocks until the serial change is saved, before any user reset runs.
            AsyncHelper.RunSync(() => DBAccessSecure.UpdateAsync(CurrentSettings));

            if (resetUsers)
                AsyncHelper.RunSync(() => DBAccessSecure.ResetUsersAsync());

            // Always returns true, since this method has no failure path of its own.
            return true;
        }


        internal void ResetDatabase()
        {
            AsyncHelper.RunSync(() => DBAccessSecure.ResetDatabase());

            var newSettings = AsyncHelper.RunSync(() => DBAccessSecure.SingleAsync<GKSettings>());
            // The values are copied into the existing instance instead of replacing it, so
            // anything holding the context's settings object sees the reloaded values.
            ReplaceCurrentData(CurrentSettings, newSettings);

            var newPinSettings = AsyncHelper.RunSync(() => DBAccessSecure.SingleAsync<GKPinSettings>());
            ReplaceCurrentData(CurrentPinSettings, newPinSettings);

            var newCurrentStats = AsyncHelper.RunSync(() => DBAccessSecure.SingleAsync<GKStats>());
            ReplaceCurrentData(CurrentStats, newCurrentStats);

            //Current value in new Registry
            var uri = new Uri(RegistryAccess.GetServerAddress());
            CurrentSettings.ServerAddress = uri.GetHostnameFromUri();
            CurrentSettings.ServerPort = uri.Port;
            // Saves the settings with the new address and serial -1, and resets users too.
            ResetDatabaseSerials(true);

            // The hub is only reset when a sync server exists in the context.
            if (Server != null)
                Server.ResetHubInfo(CurrentSettings.ServerAddress, CurrentSettings.ServerPort);

            AsyncHelper.RunSync(() => DBAccessSecure.UpdateAsync(CurrentSettings));
        }

        private void ReplaceCurrentData<T>(T destination, T source)
        {
            // Uses the static type T, so properties that only exist on a derived runtime type are
            // not copied; properties missing a getter or a setter are skipped.
            foreach (var info in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (info.CanWrite && info.CanRead)
                {
                    var value = info.GetValue(source, null);
                    info.SetValue(destination, value, null);
                }
            }
        }
    }
}
