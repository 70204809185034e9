namespace GateKeeper.API
{
    /// <summary>
    /// Defines a shared event argument for Decision-changed events
    /// </summary>
    /// <param name="args">The event argument</param>
    public delegate void DecisionChangedDelegate(DecisionChangedArgs args);
}
