/*
 * Defines the sample an IDecisionEngine consumes and the event data it raises when its decision
 * changes. The event data compares by value, using the old and new decisions.
 */
using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// One reading from a key: receive time, signal strength and two flag bytes. RSSIDecisionEngine
    /// uses the absolute RSSI and treats only a buttonPress of 1 as a press.
    /// </summary>
    public struct DecisionEngineSample
    {
        public DateTime TimeReceived { get; set; }
        public Int32 RSSI { get; set; }
        public byte buttonPress { get; set; }
        public byte motionDetected { get; set; }
    }

    public class DecisionEngineDecisionChangedEventArgs : EventArgs
    {
        private DecisionType _oldDecision;
        private DecisionType _newDecision;

        public DecisionType OldDecision { get { return _oldDecision; } }
        public DecisionType NewDecision { get { return _newDecision; } }

        public DecisionEngineDecisionChangedEventArgs(DecisionType oldDecision, DecisionType newDecision)
        {
            _oldDecision = oldDecision;
            _newDecision = newDecision;
        }

        public override bool Equals(object other)
        {
            return Equals(other as DecisionEngineDecisionChangedEventArgs);
        }

        public virtual bool Equals(DecisionEngineDecisionChangedEventArgs other)
        {
            // Casting null to the class type routes this through the overloaded == below, whose
            // ReferenceEquals checks settle it without calling Equals again.
            if (other == (DecisionEngineDecisionChangedEventArgs) null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            return (this.OldDecision == other.OldDecision) && (this.NewDecision == other.NewDecision);
        }

        public override int GetHashCode()
        {
            // This agrees with Equals, but swapped pairs share a hash, such as old Lock with new
            // Unlock and old Unlock with new Lock.
            return (int)OldDecision + (int)NewDecision;
        }

        public static bool operator ==(DecisionEngineDecisionChangedEventArgs item1, DecisionEngineDecisionChangedEventArgs item2)
        {
            if (object.ReferenceEquals(item1, item2))
            {
                return true;
            }

            if (object.ReferenceEquals(item1, null) || object.ReferenceEquals(item2, null))
            {
                return false;
            }

            return (item1.OldDecision == item2.OldDecision) && (item1.NewDecision == item2.NewDecision);
        }

        public static bool operator !=(DecisionEngineDecisionChangedEventArgs item1, DecisionEngineDecisionChangedEventArgs item2)
        {
            return !(item1 == item2);
        }
    }
}
