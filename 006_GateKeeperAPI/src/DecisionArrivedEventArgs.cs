/*
 * Callback signature that hands a DecisionType value to its subscriber.
 */
namespace GateKeeper.API
{
    public delegate void DecisionArrivedDelegate(DecisionType decision);
}
