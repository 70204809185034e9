/*
 * Callback signature that hands a MotionType value to its subscriber.
 */
namespace GateKeeper.API
{
    public delegate void MotionDecisionArrivedDelegate(MotionType decision);
}
