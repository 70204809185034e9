using System;
using System.Collections.Generic;
using GateKeeper.Common;
using Xunit;

namespace GateKeeper.Common.Tests
{
    public class DecisionEngineTests
    {
        /// <summary>
        /// Every sample gets the current time. No button is pressed unless one is given.
        /// </summary>
        private static DecisionEngineSample Sample(int rssi, byte button = 0)
        {
            return new DecisionEngineSample { TimeReceived = DateTime.Now, RSSI = rssi, buttonPress = button };
        }

        [Fact]
        public void RssiRunTurnsIntoUnlockThenLock()
        {
            var engine = new RSSIDecisionEngine(72, 80, 1.5);
            var changes = new List<DecisionType>();
            engine.DecisionChanged += (s, e) => changes.Add(e.NewDecision);

            // Ten samples at -60 give Unlock and Visible, but not Touching.
            for (int i = 0; i < 10; i++) engine.ProcessSample(Sample(-60));
            Assert.True(engine.Decision.HasFlag(DecisionType.Unlock));
            Assert.True(engine.Decision.HasFlag(DecisionType.Visible));
            Assert.False(engine.Decision.HasFlag(DecisionType.Touching));

            // Ten much weaker samples turn the decision to Lock. Every change is recorded, so the
            // earlier Unlock stays in the list.
            for (int i = 0; i < 10; i++) engine.ProcessSample(Sample(-95));
            Assert.True(engine.Decision.HasFlag(DecisionType.Lock));
            Assert.False(engine.Decision.HasFlag(DecisionType.Unlock));
            Assert.Contains(DecisionType.Unlock | DecisionType.Visible, changes);
            Assert.Equal(DecisionType.Lock | DecisionType.Visible, changes[changes.Count - 1]);
        }

        [Fact]
        public void CloseKeyIsTouchingAndButtonIsReported()
        {
            var engine = new RSSIDecisionEngine(72, 80, 1.5);
            // At -40 the key counts as touching. A button on the last sample adds ButtonPress to
            // the other flags.
            for (int i = 0; i < 5; i++) engine.ProcessSample(Sample(-40));
            engine.ProcessSample(Sample(-40, button: 1));

            Assert.Equal(DecisionType.Unlock | DecisionType.Touching | DecisionType.Visible | DecisionType.ButtonPress, engine.Decision);
        }

        [Fact]
        public void EmptyRunDecidesNothing()
        {
            var engine = new RSSIDecisionEngine(72, 80, 1.5);
            Assert.Equal(DecisionType.None, engine.Decision);
            // With no samples there is no average, and reading it throws rather than giving 0.
            Assert.Throws<InvalidOperationException>(() => engine.AvgRSSI);

            for (int i = 0; i < 5; i++) engine.ProcessSample(Sample(-60));
            // Resetting the samples returns the decision to None.
            engine.ResetSamples();
            Assert.Equal(DecisionType.None, engine.Decision);
        }

        [Fact]
        public void ManagerForwardsDecisionsWithTheKeyAddress()
        {
            var manager = new DecisionEngineManager();
            var seen = new List<DecisionEngineManagerDecisionChangedEventArgs>();
            manager.DecisionChanged += (s, e) => seen.Add(e);
            var engine = manager.SetEngineForAddress("AA:BB", 72, 80, 1.5, 0);

            for (int i = 0; i < 10; i++) engine.ProcessSample(Sample(-60));

            Assert.Equal("AA:BB", seen[seen.Count - 1].Address);
            // Exactly one address is unlocked and none is locked.
            Assert.Single(manager.GetAddressDecisionPairsForDecision(DecisionType.Unlock));
            Assert.Empty(manager.GetAddressDecisionPairsForDecision(DecisionType.Lock));
            // The last argument is checked as an index: 4 is out of range and throws.
            Assert.Throws<IndexOutOfRangeException>(() => manager.SetEngineForAddress("CC:DD", 72, 80, 1.5, 4));
        }
    }
}
