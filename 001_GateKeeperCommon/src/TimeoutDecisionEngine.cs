/*
 * A decision engine that ignores sample contents: any sample sets Unlock and ResetSamples sets
 * None, with DecisionChanged raised only when the value changes. AvgRSSI and currentLNValue are
 * fixed at 0.
 */
using System;

namespace GateKeeper.Common
{
    public class TimeoutDecisionEngine : IDecisionEngine
    {
        DecisionEngineSample _lastSample;

        DecisionType __internalDecision;

        public TimeoutDecisionEngine()
        {
            // No handler can be attached yet inside the constructor, so this first None raises
            // nothing anyone can observe.
            ResetSamples();
        }

        public event EventHandler<DecisionEngineDecisionChangedEventArgs> DecisionChanged;

        public void OnDecisionChanged(DecisionEngineDecisionChangedEventArgs ea)
        {
            var handler = DecisionChanged;

            // Fire the event handler.
            if (handler != null)
            {
                handler(this, ea);
            }
        }

        public DecisionType Decision
        {
            get
            {
                return __internalDecision;
            }
            private set
            {
                DecisionType newDecision = value;
                DecisionType oldDecision = __internalDecision;

                __internalDecision = newDecision;

                if (oldDecision != newDecision)
                {
                    OnDecisionChanged(new DecisionEngineDecisionChangedEventArgs(oldDecision, newDecision));
                }
            }
        }

        public void ProcessSample(DecisionEngineSample sample)
        {
            // Repeated samples leave the decision unchanged, so they raise no further event.
            this.Decision = DecisionType.Unlock;
        }

        public void ResetSamples()
        {
            _lastSample = new DecisionEngineSample() { TimeReceived = DateTime.Now, RSSI = 0 };
            this.Decision = DecisionType.None;
        }

        public double AvgRSSI
        {
            get { return 0; }
        }

        public double currentLNValue
        {
            get { return 0; }
        }
    }
}
