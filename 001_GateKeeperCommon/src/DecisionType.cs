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

        // The retail line's names for the same roles (a value prints under any one of its names).
        // 036's Program (over this library's DecisionEngine):
        LOCK = Lock, UNLOCK = Unlock,
        // 036's UserWindow: a lock waiting while the key is near, a lock, an unlock.
        LockNear = AwaitingLock, LockFar = Lock, UnlockNear = Unlock,
        // 036's own chi-square engine names its unlock branch Far and its two lock branches
        // NearAndStill (lock) and NearAndMoving (lock still waiting).
        Far = Unlock, NearAndStill = Lock, NearAndMoving = AwaitingLock,
        // 037's service; a click of the key, near or not, is its button decision.
        GKDC_DECISION_TO_LOCK = Lock, GKDC_DECISION_TO_UNLOCK = Unlock,
        GKDC_DECISION_TO_LOCK_BUTTON = ButtonPress, GKDC_DECISION_TO_UNLOCK_BUTTON = ButtonPress,
        // 038's Dashboard and UserWindow.
        Locked = Lock, HardLocked = Lock, Unlocked = Unlock,
        INRANGE = Unlock, OUTOFRANGE = Lock, TOUCHING = Touching, MOVED = AwaitingLock,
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
