/*
 * Keeps one decision engine per address string and re-raises each engine's decision changes as one
 * manager-level event that also carries the address. SetEngineForAddress first stores the given
 * RSSI range as the manager defaults and pushes it to every engine already held. It then builds a
 * TimeoutRSSIDecisionEngine from those defaults and a timeout taken from a fixed table. The bulk
 * setters walk the map and apply a range, timeout or lock sensitivity to each engine of the
 * matching type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GateKeeper.Common
{
    public class DecisionEngineManagerDecisionChangedEventArgs : EventArgs
    {
        private DecisionType _oldDecision;
        private DecisionType _newDecision;
        private string _address;

        public DecisionType OldDecision { get { return _oldDecision; } }
        public DecisionType NewDecision { get { return _newDecision; } }
        public string Address { get { return _address; } }

        public DecisionEngineManagerDecisionChangedEventArgs(string address, DecisionType oldDecision, DecisionType newDecision)
        {
            _address = address;
            _oldDecision = oldDecision;
            _newDecision = newDecision;
        }

        public override bool Equals(object other)
        {
            return Equals(other as DecisionEngineManagerDecisionChangedEventArgs);
        }

        public virtual bool Equals(DecisionEngineManagerDecisionChangedEventArgs other)
        {
            // The cast makes this call the overloaded == below, which tests null with
            // ReferenceEquals, so the comparison never loops back into Equals.
            if (other == (DecisionEngineManagerDecisionChangedEventArgs)null)
            {
                return false;
            }

            if (object.ReferenceEquals(this, other))
            {
                return true;
            }

            return (this.OldDecision == other.OldDecision) && (this.NewDecision == other.NewDecision) && (this.Address == other.Address);
        }

        public override int GetHashCode()
        {
            // Addition binds tighter than XOR, so this is the sum of the two decision values XORed
            // with the address hash. Equal instances get equal hashes because Equals compares
            // exactly these three values.
            return (int)OldDecision + (int)NewDecision ^ Address.GetHashCode();
        }

        public static bool operator ==(DecisionEngineManagerDecisionChangedEventArgs item1, DecisionEngineManagerDecisionChangedEventArgs item2)
        {
            if (object.ReferenceEquals(item1, item2))
            {
                return true;
            }

            if (object.ReferenceEquals(item1, null) || object.ReferenceEquals(item2, null))
            {
                return false;
            }

            return (item1.OldDecision == item2.OldDecision) && (item1.NewDecision == item2.NewDecision) && (item1.Address == item2.Address);
        }

        public static bool operator !=(DecisionEngineManagerDecisionChangedEventArgs item1, DecisionEngineManagerDecisionChangedEventArgs item2)
        {
            return !(item1 == item2);
        }

    }

    /**
     * The DecisionEngineManager class manages IDecisionEngine objects and
     * therefore provides collective management of multiple engines (i.e. 
     * one per BLE device.)
     */
    public class DecisionEngineManager
    {
        /// <summary>
        /// Raised on whatever thread the engine raised its own event; a timeout in a
        /// TimeoutRSSIDecisionEngine raises it from the timer's thread.
        /// </summary>
        public event EventHandler<DecisionEngineManagerDecisionChangedEventArgs> DecisionChanged;

        public void OnDecisionChanged(DecisionEngineManagerDecisionChangedEventArgs ea)
        {
            var handler = DecisionChanged;

            // Fire the event handler.
            if (handler != null)
            {
                handler(this, ea);
            }
        }

        private Dictionary<string, IDecisionEngine> _addressDecisionEngineMap = new Dictionary<string, IDecisionEngine>();

        /// <summary>
        /// Written only by SetRSSIRange, so each new engine gets the range most recently passed to
        /// it.
        /// </summary>
        private int _defaultNearRssi = 72;
        private int _defaultFarRssi = 80;
        private double _defaultSigma = 1.5;

        /// <summary>
        /// Timeout choices in seconds, addressed by index: 0 means 15 s and 3 means 60 s, and any
        /// other index throws IndexOutOfRangeException.
        /// </summary>
        private int[] timeouts = { 15, 30, 45, 60 };

        public DecisionEngineManager()
        {
        }

        public IDecisionEngine GetEngineForAddress(string address)
        {
            // The indexer throws KeyNotFoundException when no engine is registered for the
            // address.
            return _addressDecisionEngineMap[address];
        }

        public Boolean DeleteEngineForAddress(string address)
        {
            return _addressDecisionEngineMap.Remove(address);
        }

        public IDecisionEngine SetEngineForAddress(string address, int near, int far, double sigma, int timeoutIndex)
        {
            // Besides setting the defaults, this regenerates the distributions of every engine
            // already held, so adding one key changes the range of all the others.
            SetRSSIRange(near, far, sigma);
            // Example: timeoutIndex 1 gives a 30-second timeout.
            _addressDecisionEngineMap[address] = new TimeoutRSSIDecisionEngine(TimeSpan.FromSeconds(timeouts[timeoutIndex]), _defaultNearRssi, _defaultFarRssi, _defaultSigma);

            _addressDecisionEngineMap[address].DecisionChanged += (o,e) =>
            {
                OnDecisionChanged(new DecisionEngineManagerDecisionChangedEventArgs(address, e.OldDecision, e.NewDecision));
            };

            return _addressDecisionEngineMap[address];
        }
        
        public Tuple<string, DecisionType>[] GetAddressDecisionPairsForDecision(DecisionType decisionType)
        {
            // HasFlag is true when every bit of decisionType is set, so asking for Unlock also
            // returns an engine whose decision is Unlock | Visible. ToArray makes a snapshot that
            // later decision changes do not alter.
            return _addressDecisionEngineMap.Where((a) =>
            {
                return a.Value.Decision.HasFlag(decisionType);
            }).Select((a) =>
            {
                return new Tuple<string, DecisionType>(a.Key, a.Value.Decision);
            }).ToArray();
        }

        public void SetRSSIRange(int nearRssi, int farRssi, double sigma)
        {
            _defaultNearRssi = nearRssi;
            _defaultFarRssi = farRssi;
            _defaultSigma = sigma;

            for (int i = 0; i < _addressDecisionEngineMap.Values.Count; i++)
            {
                IDecisionEngine engine = _addressDecisionEngineMap.Values.ElementAt(i);

                // The is test also matches TimeoutRSSIDecisionEngine, since it derives from
                // RSSIDecisionEngine.
                if (engine is RSSIDecisionEngine)
                {
                    (engine as RSSIDecisionEngine).ResetDistribution(nearRssi, farRssi, sigma);
                }
            }
        }

        /// <summary>
        /// value is an index into timeouts, not a count of seconds: SetLockTimeout(2) sets 45
        /// seconds on each TimeoutRSSIDecisionEngine held now.
        /// </summary>
        public void SetLockTimeout(int value)
        {
            for (int i = 0; i < _addressDecisionEngineMap.Values.Count; i++)
            {
                IDecisionEngine engine = _addressDecisionEngineMap.Values.ElementAt(i);

                if (engine is TimeoutRSSIDecisionEngine)
                {
                    (engine as TimeoutRSSIDecisionEngine).Timeout = TimeSpan.FromSeconds(timeouts[value]);
                }
            }
        }

        /// <summary>
        /// Only engines held now are changed; an engine added later starts with lock sensitivity
        /// off until this is called again.
        /// </summary>
        public void SetLockSensitivityHigh(bool lockSensitivityHigh)
        {
            for (int i = 0; i < _addressDecisionEngineMap.Values.Count; i++)
            {
                IDecisionEngine engine = _addressDecisionEngineMap.Values.ElementAt(i);

                if (engine is RSSIDecisionEngine)
                {
                    (engine as RSSIDecisionEngine).setLockSensitivityHigh(lockSensitivityHigh);
                }
            }
        }
    }
}
