/*
 * An informational message whose equality ignores Time, so two messages with the same Type and
 * Message match even when logged at different times.
 */
using System;

namespace GateKeeper.Common
{
    public class InfoMessage
    {
        public DateTime Time { get; set; }
        public string? Type { get; set; }
        public string? Message { get; set; }

        public override bool Equals(object obj)
        {
            var item = obj as InfoMessage;

            if (item == null)
            {
                return false;
            }

            if (Type == item.Type && Message == item.Message)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // XOR of both hashes, with null counted as 0, keeps equal messages on equal hashes.
            return (Type?.GetHashCode() ?? 0) ^ (Message?.GetHashCode() ?? 0);
        }
    }
}
