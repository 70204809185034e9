/*
 * Casts an object to the type inferred from a sample value.
 */
namespace GateKeeper.Client.Windows.Extensions
{
    public static class CastExtension
    {
        public static T CastTo<T>(this object x, T typeHolder)
        {
            return (T)x;
        }
    }
}
