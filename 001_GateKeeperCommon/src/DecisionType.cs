using System;

namespace GateKeeper.Common
{
    /// <summary>
    /// A proximity decision. Flags, so an engine can report Visible, Touching and ButtonPress beside
    /// the lock or unlock decision.
    /// </summary>
    [Flags]
    public enum DecisionType
    {
        None = 0,
        Lock = 0x01,
        Unlock = 0x02,
        AwaitingLock = 0x04,
        Touching = 0x08,
        Visible = 0x10,
        ButtonPress = 0x20,
        NoChange = 0x40,
        // A key whose decision is Unlock matches its user (the Core reads nearby users as Match).
        Match = Unlock,
        // The client's names (011): a user let in, and no decision yet.
        Accepted = Unlock,
        Undecided = None
    }

    /// <summary>
    /// A proximity engine fed with one key's samples.
    /// </summary>
    public interface IDecisionEngine
    {
        DecisionType Decision { get; }
        event EventHandler<DecisionEngineDecisionChangedEventArgs> DecisionChanged;
        void ProcessSample(DecisionEngineSample sample);
        void ResetSamples();
        double AvgRSSI { get; }
        double currentLNValue { get; }
    }
}
