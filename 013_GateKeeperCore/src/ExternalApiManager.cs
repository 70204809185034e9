/*
 * Keeps in-memory histories of lock, unlock, session lock, session unlock, decision-changed and
 * decision-arrived events, and serves them to request handlers as Result lists, along with local
 * events stored in the secure database. The Update methods stamp each event with the local time
 * and push it onto one of six FixedQueue buffers created in the constructor. The ReqHandler
 * methods later read every queued entry with Peek, map each one to a Common type and reverse the
 * list. The two session Update methods also publish a notification through the context's
 * EventPublisher. Local events are read from the database rather than a queue, filtered by a time
 * window.
 */
using GateKeeper.API;
using GateKeeper.Common;
using GateKeeper.Core.HubAccess;
using GateKeeper.Core.NPServer;
using GateKeeper.Core.Util;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GateKeeper.Core
{
    public class ExternalApiManager
    {

        #region Attributes

        /// <summary>
        /// Supplies the database access and the event publisher through the properties below, which
        /// read the context on every use rather than caching it.
        /// </summary>
        private readonly IAppContext _context;

        /// <summary>
        /// Capacity passed to each of the four lock/unlock queues.
        /// </summary>
        const int MAX_LOCK_UNLOCK_EVENTS = 128;
        /// <summary>
        /// Capacity for both decision queues; the arrived-decision queue reuses this constant as
        /// well.
        /// </summary>
        const int MAX_DECISION_CHANGED_EVENTS = 128;

        #endregion

        #region Encapsulation

        DBAccessSecure DBAccessSecure
        {
            get { return _context.DBAccessSecure; }
        }

        EventPublisher EventPublisher
        {
            get { return _context.EventPublisher; }
        }

        #endregion

        #region External API Events

        /// <summary>
        /// Filled by the Update methods below and read by the matching ReqHandler method; the
        /// private setter means only this class can replace the queue instance.
        /// </summary>
        internal FixedQueue<LockUnlockEventArgs> SessionUnlockEvents { get; private set; }
        internal FixedQueue<LockUnlockEventArgs> SessionLockEvents { get; private set; }
        internal FixedQueue<LockUnlockEventArgs> LockEvents { get; private set; }
        internal FixedQueue<LockUnlockEventArgs> UnlockEvents { get; private set; }

        internal FixedQueue<DecisionChangedArgs> DecisionChangedEvents { get; private set; }
        internal FixedQueue<DecisionArrivedArgs> ConnectedDecisionEvents { get; private set; }

        #endregion

        #region Constructor

        public ExternalApiManager(IAppContext context)
        {
            _context = context;

            // All six queues exist from construction on, so neither the Update nor the ReqHandler
            // methods check them for null.
            SessionUnlockEvents = new FixedQueue<LockUnlockEventArgs>(MAX_LOCK_UNLOCK_EVENTS);
            SessionLockEvents = new FixedQueue<LockUnlockEventArgs>(MAX_LOCK_UNLOCK_EVENTS);
            LockEvents = new FixedQueue<LockUnlockEventArgs>(MAX_LOCK_UNLOCK_EVENTS);
            UnlockEvents = new FixedQueue<LockUnlockEventArgs>(MAX_LOCK_UNLOCK_EVENTS);
            DecisionChangedEvents = new FixedQueue<DecisionChangedArgs>(MAX_DECISION_CHANGED_EVENTS);
            ConnectedDecisionEvents = new FixedQueue<DecisionArrivedArgs>(MAX_DECISION_CHANGED_EVENTS);
        }

        #endregion

        #region Updates

        /// <summary>
        /// Records a session lock with no User and publishes a successful LockUnlockEvents result
        /// without awaiting it. DateTime.Now is read separately for the queue entry and for the
        /// published event, so the two times can differ slightly.
        /// </summary>
        internal void UpdateSessionLockEvents()
        {
            SessionLockEvents.Push(new LockUnlockEventArgs() { Time = DateTime.Now });
            EventPublisher.SessionLockEventsUpdatedAsync(
                Result<Common.LockUnlockEvents>.Successs(
                new Common.LockUnlockEvents() { Time = DateTime.Now }));
        }
        /// <summary>
        /// Same steps as UpdateSessionLockEvents, but for the session unlock queue and its
        /// notification.
        /// </summary>
        internal void UpdateSessionUnlockEvents()
        {
            SessionUnlockEvents.Push(new LockUnlockEventArgs() { Time = DateTime.Now });
            EventPublisher.SessionUnlockEventsUpdatedAsync(
                Result<Common.LockUnlockEvents>.Successs(
                new Common.LockUnlockEvents() { Time = DateTime.Now }));
        }

        /// <summary>
        /// A null user records nothing, so every entry pushed here carries a User; unlike the
        /// session variants, nothing is published.
        /// </summary>
        internal void UpdateLockEvents(UserInfo User)
        {
            if (User == null) return;
            LockEvents.Push(new LockUnlockEventArgs()
            {
                Time = DateTime.Now,
                User = User
            });
        }
        /// <summary>
        /// Mirrors UpdateLockEvents for the unlock queue.
        /// </summary>
        internal void UpdateUnlockEvents(UserInfo User)
        {
            if (User == null) return;
            UnlockEvents.Push(new LockUnlockEventArgs()
            {
                Time = DateTime.Now,
                User = User
            });
        }

        /// <summary>
        /// The cast converts the Common decision to the API enum by underlying numeric value, so
        /// the two DecisionType enums must keep matching numbers. The device address is stored as
        /// given, including null.
        /// </summary>
        internal void UpdateDecisionChangedEvents(String deviceAddress, Common.DecisionType decision)
        {
            DecisionChangedArgs decisionChanged = new DecisionChangedArgs()
            {
                Time = DateTime.Now,
                DeviceAddress = deviceAddress,
                NewDecision = (API.DecisionType)decision,
            };
            DecisionChangedEvents.Push(decisionChanged);
        }
        /// <summary>
        /// Like UpdateDecisionChangedEvents, but it records only the time and the decision, with no
        /// device address.
        /// </summary>
        internal void UpdateConnectedDecisionEvents(Common.DecisionType decision)
        {
            DecisionArrivedArgs decisionConnected = new DecisionArrivedArgs()
            {
                Time = DateTime.Now,
                Decision = (API.DecisionType)decision,
            };
            ConnectedDecisionEvents.Push(decisionConnected);
        }

        #endregion

        #region Requests

        /// <summary>
        /// Builds the reply from a snapshot: Count is read once and Peek is asked for that many
        /// entries, so events pushed after that read are not included. It returns an already
        /// completed Task, since no I/O happens.
        /// </summary>
        internal Task<Result<List<Common.DecisionChangedEvents>>> ReqHandler_GetDecisionChangedEvents()
        {
            List<Common.DecisionChangedEvents> data = new List<Common.DecisionChangedEvents>();
            try
            {
                int count = DecisionChangedEvents.Count;
                // An empty queue returns a successful empty list without calling Peek.
                if (count == 0)
                {
                    return Task.FromResult(Result<List<Common.DecisionChangedEvents>>.Success(data));
                }

                foreach (var e in DecisionChangedEvents.Peek(count))
                {
                    data.Add(new Common.DecisionChangedEvents()
                    {
                        Time = e.Time,
                        DeviceAddress = e.DeviceAddress,
                        NewDecision = (Common.DecisionType)e.NewDecision,
                    });
                }

                // Reverses the order Peek yields; every queue handler here does the same, so all
                // the lists share one ordering.
                data.Reverse();

                return Task.FromResult(Result<List<Common.DecisionChangedEvents>>.Success(data));

            }
            catch (Exception)
            {
                // Any failure still returns Success, carrying whatever entries were mapped before
                // the exception, so a caller cannot tell a failed read from a short history.
                return Task.FromResult(Result<List<Common.DecisionChangedEvents>>.Success(data));
            }
        }
        /// <summary>
        /// Same snapshot, map and reverse steps as ReqHandler_GetDecisionChangedEvents, applied to
        /// the arrived-decision queue.
        /// </summary>
        internal Task<Result<List<Common.DecisionArrivedEvents>>> ReqHandler_GetDecisionArrivedEvents()
        {
            List<Common.DecisionArrivedEvents> data = new List<Common.DecisionArrivedEvents>();
            try
            {
                int count = ConnectedDecisionEvents.Count;
                if (count == 0)
                {
                    return Task.FromResult(Result<List<Common.DecisionArrivedEvents>>.Success(data));
                }

                foreach (var e in ConnectedDecisionEvents.Peek(count))
                {
                    data.Add(new Common.DecisionArrivedEvents()
                    {
                        Time = e.Time,
                        Decision = (Common.DecisionType)e.Decision,
                    });
                }

                data.Reverse();

                return Task.FromResult(Result<List<Common.DecisionArrivedEvents>>.Success(data));

            }
            catch (Exception)
            {
                return Task.FromResult(Result<List<Common.DecisionArrivedEvents>>.Success(data));
            }
        }

        /// <summary>
        /// Copies each queued UserInfo field by field into a new NearbyUser, casting the device
        /// type by numeric value; a null User stays null.
        /// </summary>
        internal Task<Result<List<Common.LockUnlockEvents>>> ReqHandler_GetLockEvents()
        {
            List<Common.LockUnlockEvents> data = new List<Common.LockUnlockEvents>();
            try
            {
                int count = LockEvents.Count;
                if (count == 0)
                {
                    return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
                }

                foreach (var e in LockEvents.Peek(count))
                {
                    data.Add(new Common.LockUnlockEvents()
                    {
                        Time = e.Time,
                        User = e.User == null ? null : new Common.NearbyUser()
                        {
                            ID = e.User.ID,
                            DeviceAddress = e.User.DeviceAddress,
                            DisplayName = e.User.DisplayName,
                            DeviceSerial = e.User.DeviceSerial,
                            DeviceType = (Common.DeviceType)e.User.DeviceType,
                            Email = e.User.Email,
                            EmployeeId = e.User.EmployeeId
                        }
                    });
                }

                data.Reverse();

                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));

            }
            catch (Exception)
            {
                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
            }
        }
        /// <summary>
        /// Identical to ReqHandler_GetLockEvents, but reads the unlock queue.
        /// </summary>
        internal Task<Result<List<Common.LockUnlockEvents>>> ReqHandler_GetUnlockEvents()
        {
            List<Common.LockUnlockEvents> data = new List<Common.LockUnlockEvents>();
            try
            {
                int count = UnlockEvents.Count;
                if (count == 0)
                {
                    return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
                }

                foreach (var e in UnlockEvents.Peek(count))
                {
                    data.Add(new Common.LockUnlockEvents()
                    {
                        Time = e.Time,
                        User = e.User == null ? null : new Common.NearbyUser()
                        {
                            ID = e.User.ID,
                            DeviceAddress = e.User.DeviceAddress,
                            DisplayName = e.User.DisplayName,
                            DeviceSerial = e.User.DeviceSerial,
                            DeviceType = (Common.DeviceType)e.User.DeviceType,
                            Email = e.User.Email,
                            EmployeeId = e.User.EmployeeId
                        }
                    });
                }

                data.Reverse();

                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));

            }
            catch (Exception)
            {
                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
            }
        }

        /// <summary>
        /// Uses the same mapping as the user lock lists, but entries pushed by
        /// UpdateSessionLockEvents have no User, so their User comes out null.
        /// </summary>
        internal Task<Result<List<Common.LockUnlockEvents>>> ReqHandler_GetSessionLockEvents()
        {
            List<Common.LockUnlockEvents> data = new List<Common.LockUnlockEvents>();
            try
            {
                int count = SessionLockEvents.Count;
                if (count == 0)
                {
                    return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
                }

                foreach (var e in SessionLockEvents.Peek(count))
                {
                    data.Add(new Common.LockUnlockEvents()
                    {
                        Time = e.Time,
                        User = e.User == null ? null : new Common.NearbyUser()
                        {
                            ID = e.User.ID,
                            DeviceAddress = e.User.DeviceAddress,
                            DisplayName = e.User.DisplayName,
                            DeviceSerial = e.User.DeviceSerial,
                            DeviceType = (Common.DeviceType)e.User.DeviceType,
                            Email = e.User.Email,
                            EmployeeId = e.User.EmployeeId
                        }
                    });
                }

                data.Reverse();

                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));

            }
            catch (Exception)
            {
                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
            }
        }
        /// <summary>
        /// Session unlock counterpart of ReqHandler_GetSessionLockEvents.
        /// </summary>
        internal Task<Result<List<Common.LockUnlockEvents>>> ReqHandler_GetSessionUnlockEvents()
        {
            List<Common.LockUnlockEvents> data = new List<Common.LockUnlockEvents>();
            try
            {
                int count = SessionUnlockEvents.Count;
                if (count == 0)
                {
                    return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
                }

                foreach (var e in SessionUnlockEvents.Peek(count))
                {
                    data.Add(new Common.LockUnlockEvents()
                    {
                        Time = e.Time,
                        User = e.User == null ? null : new Common.NearbyUser()
                        {
                            ID = e.User.ID,
                            DeviceAddress = e.User.DeviceAddress,
                            DisplayName = e.User.DisplayName,
                            DeviceSerial = e.User.DeviceSerial,
                            DeviceType = (Common.DeviceType)e.User.DeviceType,
                            Email = e.User.Email,
                            EmployeeId = e.User.EmployeeId
                        }
                    });
                }

                data.Reverse();

                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));

            }
            catch (Exception)
            {
                return Task.FromResult(Result<List<Common.LockUnlockEvents>>.Success(data));
            }
        }

        /// <summary>
        /// Unlike the queue handlers, this awaits a database query, so the result reflects stored
        /// events rather than the in-memory buffers.
        /// </summary>
        internal async Task<Result<List<Common.LocalEvent>>> ReqHandler_GetLocalEvents(DateTime? start = null, DateTime? end = null)
        {
            List<Common.LocalEvent> eventsToSend = new List<Common.LocalEvent>();
            try
            {
                // If either bound is missing, both are replaced, so a lone start or end is
                // ignored. Example: when called on day D, the window runs from D-7 at 00:00 to D+1
                // at 00:00, covering the past week plus all of today.
                if (!start.HasValue || !end.HasValue)
                {
                    start = DateTime.Today.AddDays(-7);
                    end = DateTime.Today.AddDays(1);
                }

                // Both bounds are inclusive.
                var events = await DBAccessSecure.GetManyAsync<GKLocalEvent>(x => x.Time >= start.Value && x.Time <= end.Value);
                // Count() enumerates the result; a null or empty result returns a successful empty
                // list.
                if (events == null || events.Count() == 0)
                {
                    return Result<List<Common.LocalEvent>>.Success(eventsToSend);
                }

                foreach (var e in events)
                {
                    eventsToSend.Add(new Common.LocalEvent()
                    {
                        ID = e.ID,
                        Time = e.Time,
                        Message = e.Message,
                        Type = e.Type,
                    });
                }

                // Reverses the order in which the database returned the rows, just as the queue
                // handlers reverse before replying.
                eventsToSend.Reverse();

                return Result<List<Common.LocalEvent>>.Success(eventsToSend);

            }
            catch (Exception)
            {
                // Database errors are swallowed and reported as Success, with the events mapped so
                // far, possibly none.
                return Result<List<Common.LocalEvent>>.Success(eventsToSend);
            }
        }

        #endregion
    }
}
