using System;

namespace GateKeeper.Retail.Service
{
    static class Utils
    {
        public static bool IsNullorEmpty<T>(T[] array)
        {
            return array == null || array.Length == 0;
        }

        /// <summary>
        /// A 64-bit hash of a phone's advertisement, its pairing ID (the hash of 010's BLE Manager).
        /// </summary>
        public static ulong GenerateHash64(byte[] bytes)
        {
            UInt64 hashedValue = 104395301;
            foreach (var b in bytes)
            {
                hashedValue += (((UInt64)b) * 2654435789) ^ (hashedValue >> 23);
            }
            return hashedValue ^ (hashedValue << 37);
        }
    }
}
