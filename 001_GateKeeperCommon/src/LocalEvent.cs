/*
 * Holds an event's ID, time, message and type as plain settable properties.
 */
using System;

namespace GateKeeper.Common
{
    public class LocalEvent
    {
        public Guid ID { get; set; }
        public DateTime Time { get; set; }
        public string? Message { get; set; }

        public string? Type
        {
            get; set;
        }

    }
}
