/*
 * Compares two values of one type by their JSON text, so equality follows what Newtonsoft.Json
 * serializes.
 */
using Newtonsoft.Json;

namespace GateKeeper.Client.Windows.Extensions
{
    public static class ObjectCompareExtension
    {
        public static bool IsSameAs<T>(this T obj, T another)
        {
            var first = JsonConvert.SerializeObject(obj);
            var second = JsonConvert.SerializeObject(another);
            // Two nulls both become "null" and match, and members the serializer skips never
            // affect the result.
            return first == second;
        }
    }
}
