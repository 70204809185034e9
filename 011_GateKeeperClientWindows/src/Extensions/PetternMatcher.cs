/*
 * Extension methods for type tests. A null object fails Is<T> and passes IsNot<T>.
 */
namespace GateKeeper.Client.Windows.Extensions
{
    public static class PetternMatcher
    {
        public static bool Is<T>(this object myObject)
        {
            return myObject is T;
        }

        public static bool IsNot<T>(this object myObject)
        {
            return !(myObject is T);
        }
    }
}
