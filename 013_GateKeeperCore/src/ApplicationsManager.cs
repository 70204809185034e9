/*
 * Keeps an in-memory copy of the application filter rows from the secure database and answers
 * requests against it: listing filters, adding or replacing one by value, deleting one by ID, and
 * deciding whether a process window may be shown. Reads call RefreshFilterCacheIfNeededAsync,
 * which reloads at most every ten minutes, then copy the list under _filterCacheLock and work on
 * that copy. Add and delete write to the database and then call DoRefreshAsync directly, so the
 * cache reflects the change at once. Token checks apply only when a current user exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System.Threading.Tasks;
using GateKeeper.Core.Util;

namespace GateKeeper.Core
{
    public class ApplicationsManager
    {
        private readonly IAppContext _context;

        public ApplicationsManager(IAppContext context)
        {
            _context = context;
        }

        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;
        private ConnectedUser CurrentUser => _context.CurrentUser;

        // ---------- Caching ---------- //
        private readonly object _filterCacheLock = new object();
        /// <summary>
        /// MinValue makes the first elapsed-time check exceed the lifetime, so the first read
        /// always loads from the database.
        /// </summary>
        private DateTime _lastFilterRefresh = DateTime.MinValue;
        private readonly TimeSpan _filterCacheLifetime = TimeSpan.FromMinutes(10);
        private List<GKAppFilter> _filters = new List<GKAppFilter>();
        /// <summary>
        /// Starts as a completed task so the first refresh check launches a load instead of waiting
        /// on one.
        /// </summary>
        private Task _refreshTask = Task.CompletedTask;

        private async Task RefreshFilterCacheIfNeededAsync()
        {
            // Example: refreshed at 10:00 UTC, a call at 10:09 returns with the cache unchanged; a
            // call at 10:11 goes on to reload.
            if ((DateTime.UtcNow - _lastFilterRefresh) < _filterCacheLifetime)
                return;

            // If a load is already running, this caller waits for it instead of issuing a second
            // query.
            if (!_refreshTask.IsCompleted)
            {
                await _refreshTask;
                return;
            }

            _refreshTask = DoRefreshAsync();
            await _refreshTask;
        }

        private async Task DoRefreshAsync()
        {
            // The always-true predicate loads every filter row; list and timestamp are then
            // replaced together under the same lock readers use for their copy.
            var data = await DBAccessSecure.GetManyAsync<GKAppFilter>(x => true);
            lock (_filterCacheLock)
            {
                _filters = data.ToList();
                _lastFilterRefresh = DateTime.UtcNow;
            }
            LogHelper.Debug($"App filter cache refreshed with {_filters.Count} entries");
        }

        // ---------- App Filters ---------- //

        internal async Task<Result<List<Applications>>> ReqHandler_GetAppFilters(string token = null)
        {
            await RefreshFilterCacheIfNeededAsync();

            List<GKAppFilter> local;
            lock (_filterCacheLock)
            {
                // Copying under the lock gives this request its own list, unaffected if a refresh
                // swaps _filters afterwards.
                local = _filters.ToList();
            }

            // An empty cache is reported as NotFound rather than as a successful empty list.
            if (!local.Any())
            {
                return Result<List<Applications>>.Fail("No applications found", System.Net.HttpStatusCode.NotFound);
            }

            return Result<List<Applications>>.Success(
                local.Select(x => new Applications
                {
                    ID = x.ID,
                    Value = x.Value,
                    Type = x.Type
                }).ToList()
            );
        }

        internal async Task<Result> ReqHandler_AddAppFilter(Applications dto, string token = null)
        {
            var currentUser = CurrentUser;
            // With no connected user the token is not checked at all; otherwise TokenNullOrValid
            // decides against that user's token.
            if (currentUser != null && !Helpers.TokenNullOrValid(token, currentUser.Token))
                return Result.Fail("Invalid token", System.Net.HttpStatusCode.Unauthorized);

            if (dto == null)
                return Result.Fail("Application cannot be null");
            if (string.IsNullOrEmpty(dto.Value))
                return Result.Fail("Application value cannot be null or empty");

            // The value is lowercased so the duplicate lookup below compares against stored
            // lowercase values.
            var newAppFilter = new GKAppFilter
            {
                Type = dto.Type,
                Value = dto.Value.ToLower()
            };

            // Any row with the same lowercased value, whatever its type, is deleted first, so
            // adding "Notepad" as Deny replaces an earlier "notepad" Allow entry.
            var exists = await DBAccessSecure.GetManyAsync<GKAppFilter>(x => x.Value == newAppFilter.Value);
            if (exists.Any())
                await DBAccessSecure.DeleteRangeAsync(exists);

            var added = await DBAccessSecure.AddAsync(newAppFilter);
            if (added)
            {
                // Reloads the cache now rather than waiting out the ten-minute lifetime.
                await DoRefreshAsync();
                return Result.Success();
            }

            return Result.Fail("Failed to add application filter");
        }

        internal async Task<Result> ReqHandler_DeleteAppFilter(Guid? id, string token = null)
        {
            var currentUser = CurrentUser;
            if (currentUser != null && !Helpers.TokenNullOrValid(token, currentUser.Token))
                return Result.Fail("Invalid token", System.Net.HttpStatusCode.Unauthorized);

            // Guid.Empty is rejected the same way as a missing ID.
            if (id == null || id == Guid.Empty)
                return Result.Fail("Application ID cannot be null or empty");

            var appFilter = await DBAccessSecure.GetAsync<GKAppFilter>(x => x.ID == id);
            if (appFilter == null)
                return Result.Fail("Application not found", System.Net.HttpStatusCode.NotFound);

            // The cache is reloaded only when the delete reports success.
            var deleted = await DBAccessSecure.DeleteAsync(appFilter);
            if (deleted)
            {
                await DoRefreshAsync();
                return Result.Success();
            }

            return Result.Fail("Failed to delete application");
        }

        // ---------- XP Access Component ---------- //

        internal async Task<Result> ReqHandler_ShouldShowWindow(string processName, string processPath, string token = null)
        {
            // Token check
            var currentUser = CurrentUser;
            if (currentUser != null && !Helpers.TokenNullOrValid(token, currentUser.Token))
                return Result.Fail("Invalid token", System.Net.HttpStatusCode.Unauthorized);

            // Reads the global settings instance; with launch method None every window request
            // fails as Unauthorized.
            if (Manager.Instance.CurrentSettings.AppLaunchMethod == AppLaunchMethod.None)
                return Result.Fail("AppDock is disabled", System.Net.HttpStatusCode.Unauthorized);

            if (string.IsNullOrEmpty(processName) || string.IsNullOrEmpty(processPath))
                return Result.Fail("Invalid process information");

            await RefreshFilterCacheIfNeededAsync();

            List<GKAppFilter> local = new List<GKAppFilter>();
            lock (_filterCacheLock)
            {
                local = _filters.ToList();
            }

            var lowerName = processName.ToLower();
            var lowerPath = processPath.ToLower();

            // Allow and Deny compare the whole process name ignoring case, while Folder matches
            // when its lowercased value occurs anywhere in the lowercased path.
            var isAllowed = local.Any(f => f.Type == AppFilterType.Allow && 
                f.Value.Equals(lowerName, StringComparison.OrdinalIgnoreCase));

            var isInFolder = local.Any(f => f.Type == AppFilterType.Folder &&
                lowerPath.Contains(f.Value.ToLowerInvariant()));

            var isNameBlocked = local.Any(f => f.Type == AppFilterType.Deny && 
                f.Value.Equals(lowerName, StringComparison.OrdinalIgnoreCase));

            // Allow overrides both Deny and Folder. Example: with Allow "calc.exe" and Folder
            // "c:\tools", calc.exe under c:\tools is shown, other.exe under c:\tools is refused,
            // and other.exe elsewhere with no Deny entry is shown.
            if( isAllowed || (!isNameBlocked && !isInFolder) )
                return Result.Success();

            // A refusal is reported with status NoContent.
            return Result.Fail( processName + " is blacklisted", System.Net.HttpStatusCode.NoContent);
        }
    }
}
