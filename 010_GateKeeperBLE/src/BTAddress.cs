/*
 * Holds a six-byte Bluetooth address and compares addresses by content, not by array reference.
 * Constructors copy six bytes, take six separate bytes, or split a 64-bit number. Parse reads
 * colon-separated or plain hex text, and ToString writes the colon form, which Parse reads back.
 */
using System.Linq;

namespace GateKeeper.BLE
{
    public struct BTAddress
    {
        public byte[] AddressBytes { get; private set; }

        public BTAddress(byte[] addressBytes)
        {
            if (addressBytes == null)
            {
                throw new System.ArgumentNullException(nameof(addressBytes));
            }
            else if (addressBytes.Length != 6)
            {
                throw new System.ArgumentException("addressBytes must be 6 bytes long", "value");
            }
            else
            {
                // Copies into a new array so later changes to the caller's array do not alter this
                // address.
                AddressBytes = new byte[6];
                for (int i = 0; i < addressBytes.Length; i++)
                {
                    AddressBytes[i] = addressBytes[i];
                }
            }
        }

        public BTAddress(byte a, byte b, byte c, byte d, byte e, byte f)
        {
            AddressBytes = new byte[] { a, b, c, d, e, f };
        }

        public BTAddress(ulong value)
        {
            byte[] all = System.BitConverter.GetBytes(value);
            AddressBytes = new byte[6];
            for (int i = 0; i < AddressBytes.Length; i++)
            {
                // On a little-endian host, 0x0000112233445566 gives GetBytes 66 55 44 33 22 11 00
                // 00, and taking the first six in reverse gives 11 22 33 44 55 66; the top two
                // bytes of value are dropped.
                AddressBytes[i] = all[5 - i];
            }
        }

        public ulong ToULong()
        {
            // Puts the bytes back into the low six places under two zero high bytes, so on a
            // little-endian host ToULong(new BTAddress(v)) equals v for any v below 2^48.
            return System.BitConverter.ToUInt64(new byte[] { AddressBytes[5], AddressBytes[4], AddressBytes[3], AddressBytes[2], AddressBytes[1], AddressBytes[0], 0, 0 }, 0);
        }

        public static BTAddress Parse(string str)
        {
            if (str == null)
            {
                throw new System.ArgumentNullException(nameof(str));
            }
            else if (str.Length != 12 && str.Length != 17)
            {
                throw new System.FormatException("str must be a hex string formated as XX:XX:XX:XX:XX:XX or XXXXXXXXXXXX");
            }
            else
            {
                // For a 12-character string Split yields one part, parts[1] throws, and the catch
                // falls through to the plain hex form.
                try
                {
                    //XX:XX:XX:XX:XX:XX
                    var parts = str.Split(':');
                    var bytes = new byte[6];
                    for (int i = 0; i < 6; i++)
                    {
                        bytes[i] = System.Byte.Parse(parts[i].Trim(), System.Globalization.NumberStyles.HexNumber);
                    }
                    return new BTAddress(bytes);
                }
                catch (System.Exception)
                {
                    
                }

                try
                {
                    //XXXXXXXXXXXX
                    var bytes = new byte[6];
                    // Reads characters 0..11 in pairs, so "A1B2C3D4E5F6" gives A1 B2 C3 D4 E5 F6.
                    for (int i = 0; i < 6 * 2; i += 2)
                    {
                        bytes[i / 2] = System.Byte.Parse($"{str[i]}{str[i + 1]}", System.Globalization.NumberStyles.HexNumber);
                    }
                    return new BTAddress(bytes);
                }
                catch (System.Exception)
                {

                }

                // Reached only when both forms fail; the inner exceptions are discarded.
                throw new System.FormatException("str must be a hex string formated as XX:XX:XX:XX:XX:XX or XXXXXXXXXXXX"); 
            }
        }

        public static bool TryParse(string str, out BTAddress result)
        {
            try
            {
                result = BTAddress.Parse(str);
                return true;
            }
            catch (System.Exception)
            {
                // On failure result is an all-zero address with a real array, not
                // default(BTAddress).
                result = new BTAddress(0, 0, 0, 0, 0, 0);
                return false;
            }
        }

        public static bool operator ==(BTAddress x, BTAddress y) => Enumerable.SequenceEqual(x.AddressBytes, y.AddressBytes);
        public static bool operator !=(BTAddress x, BTAddress y) => !Enumerable.SequenceEqual(x.AddressBytes, y.AddressBytes);

        public override bool Equals(object obj)
        {
            if (!(obj is BTAddress))
            {
                return false;
            }
            else
            {
                return ((BTAddress)obj) == this;
            }
        }

        public override int GetHashCode()
        {
            // XOR of the six bytes, so the hash lies in 0..255; for 11 22 33 44 55 66 it is 0x77.
            // Equal addresses always hash alike.
            int hash = AddressBytes[0];
            for (int i = 1; i < AddressBytes.Length; i++)
            {
                hash ^= AddressBytes[i];
            }
            return hash;
        }

        public override string ToString()
        {
            return $"{AddressBytes[0]:X2}:{AddressBytes[1]:X2}:{AddressBytes[2]:X2}:{AddressBytes[3]:X2}:{AddressBytes[4]:X2}:{AddressBytes[5]:X2}";
        }
    }
}
