/*
 * Helpers for device identifiers and status. Numeric serials convert to and from uppercase base-36
 * text, and a decoded address is checked by XOR-ing its eight bytes. The low byte of an id selects
 * the device kind, battery levels map to text labels, and serial numbers are matched by a regular
 * expression. Encode and Decode reverse each other for positive values written with BASE36 digits.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace GateKeeper.Client.Windows.Helpers
{
    public class GateKeeperDeviceHelper
    {
        private const string BASE36 = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static string GetHumanReadibleDeviceMac(string serial)
        {
            try
            {
                // Non-numeric input makes Convert.ToUInt64 throw, and the serial is then returned
                // unchanged.
                return EncodePhoneAddress(Convert.ToUInt64(serial));
            }
            catch (Exception)
            {
                return serial;
            }
        }

        /// <summary>
        /// Values above 20 give Good and 1 to 19 give Bad. Exactly 20, zero and negatives give
        /// Unknown.
        /// </summary>
        public static string CheckBattery(int num)
        {
            if (num > 20)
            {
                return "Good";
            }
            else
            {
                if ((num < 20) && (num > 0))
                {
                    return "Bad";
                }
                else
                {
                    return "Unknown";
                }
            }
        }

        public static bool IsValidAndroidOrIphone(string address)
        {
            var byte_ = (byte)0;
            // The byte order from GetBytes does not matter here, because XOR gives the same result
            // in any order.
            foreach (var b in BitConverter.GetBytes(DecodePhoneAddress(address)))
            {
                byte_ ^= b;
            }
            return byte_ == 0;
        }

        private static ulong Pow(ulong x, ulong y)
        {
            // Ignore possible overflow check
            if (y == 0) return 1;
            ulong ret = 1;
            for (; y > 0; y--)
            {
                ret *= x;
            }
            return ret;
        }

        public static string EncodePhoneAddress(ulong value)
        {
            var returnValue = new StringBuilder();
            // Emits the least significant digit first by inserting at the front. 71 gives Z (71 %
            // 36 = 35), then 1, so "1Z". Zero yields an empty string.
            for (; value > 0; value /= (ulong)BASE36.Length)
            {
                returnValue.Insert(0, BASE36[(int)(value % (ulong)BASE36.Length)]);
            }
            return returnValue.ToString();
        }

        public static ulong DecodePhoneAddress(string value)
        {
            var decodedValue = new ulong();
            var base_ = (ulong)BASE36.Length;
            var t = new ulong();
            for (var i = value.Length - 1; i >= 0; i--)
            {
                // Weights each character by 36 raised to its distance from the right, so "1Z" =
                // 1*36 + 35 = 71.
                decodedValue += Pow(base_, t++) * (ulong)BASE36.IndexOf(value[i]);
            }
            return decodedValue;
        }

        /// <summary>
        /// GetBytes follows machine endianness, so index 0 is the low-order byte on little-endian
        /// systems.
        /// </summary>
        public static bool IsAndroidDevice(ulong id) => BitConverter.GetBytes(id)[0] == 0x17;

        public static bool IsIPhoneDevice(ulong id) => BitConverter.GetBytes(id)[0] == 0x18;

        public static bool IsValidSerialNumber(string value)
        {
            // Unanchored, so a match anywhere counts: "GK21-00042" matches on its own or inside
            // longer text.
            var pattern = @"GK[1-2][0-9]-\b\d{5}\b";
            var regex = new Regex(pattern);
            return regex.IsMatch(value);
        }
    }
}
