/*
 * Records user notifications. Each deposited message is always written to the local event log, and
 * when notifications are enabled it is also queued in memory. PopMessage hands queued messages out
 * oldest first and drops any that are 10 seconds old or older.
 */
using GateKeeper.Common;
using GateKeeper.DBSecure;
using GateKeeper.DBSecure.Models;
using System;
using System.Collections.Generic;

namespace GateKeeper.Core
{
    public class NotificationsManager
    {
        private readonly IAppContext _context;
        private const double INFO_MESSAGE_EXPIRE_TIME = 10;
        /// <summary>
        /// Also serves as the lock object for both queue access paths.
        /// </summary>
        private List<InfoMessage> InfoMessages = new List<InfoMessage>();

        public NotificationsManager(IAppContext context)
        {
            _context = context;
        }

        private GKSettings CurrentSettings => _context.CurrentSettings;
        private DBAccessSecure DBAccessSecure => _context.DBAccessSecure;

        internal void DepositErrorMessage(string message)
        {
            // Null or empty text is neither logged nor queued, and the same holds for the other
            // Deposit methods.
            if (String.IsNullOrEmpty(message))
                return;
            DepositMessage(new InfoMessage
            {
                Time = DateTime.Now,
                Type = "Error",
                Message = message
            });
        }

        internal void DepositSuccessMessage(string message)
        {
            if (String.IsNullOrEmpty(message))
                return;
            DepositMessage(new InfoMessage
            {
                Time = DateTime.Now,
                Type = "Success",
                Message = message
            });
        }

        internal void DepositInfoMessage(string message)
        {
            if (String.IsNullOrEmpty(message))
                return;
            DepositMessage(new InfoMessage
            {
                Time = DateTime.Now,
                Type = "Info",
                Message = message
            });
        }

        internal void DepositWarningMessage(string message)
        {
            if (String.IsNullOrEmpty(message))
                return;
            DepositMessage(new InfoMessage
            {
                Time = DateTime.Now,
                Type = "Warning",
                Message = message
            });
        }

        internal InfoMessage PopMessage()
        {
            // Removes from the front until it finds a message younger than 10 seconds. For
            // example, with entries 12 s and 3 s old, the first is discarded and the second is
            // returned. Returns null once the queue is empty.
            lock (InfoMessages)
            {
                InfoMessage entry;
                do
                {
                    if (InfoMessages.Count == 0)
                        return null;
                    entry = InfoMessages[0];
                    InfoMessages.RemoveAt(0);
                } while ((DateTime.Now - entry.Time).TotalSeconds >= INFO_MESSAGE_EXPIRE_TIME);
                return entry;
            }
        }

        private void DepositMessage(InfoMessage msg)
        {
            // Logging happens before the NotificationsEnabled check, so disabled notifications are
            // still recorded.
            DepositLocalEvent(msg);
            if (CurrentSettings.NotificationsEnabled)
            {
                lock (InfoMessages)
                {
                    // Uses InfoMessage equality. An equal entry is replaced in place and keeps its
                    // queue position; otherwise the message is appended.
                    int found = InfoMessages.IndexOf(msg);
                    if (found < 0)
                    {
                        InfoMessages.Add(msg);
                    }
                    else
                    {
                        InfoMessages[found] = msg;
                    }
                }
            }
        }

        private void DepositLocalEvent(InfoMessage msg)
        {
            var eventLog = new GKLocalEvent
            {
                Type = msg.Type,
                Time = msg.Time,
                Message = msg.Message
            };
            // Blocks the depositing thread until the database insert completes.
            AsyncHelper.RunSync(() => DBAccessSecure.AddAsync(eventLog));
        }
    }
}
