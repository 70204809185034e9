using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

namespace GateKeeper.BLE
{
    /// <summary>
    /// Wraps an IBTDevice for the tokens and re-raises its events with this wrapper as sender.
    /// Every call goes to the wrapped device over its connection.
    /// </summary>
    public class GKDevice : IBTDevice
    {
        public event EventHandler<ValueNotificationEventArgs> CharacteristicNotification;

        public IBTDevice Device { get; private set; }

        public IBTAdapter Adapter => Device.Adapter;

        public BTAddress Address => Device.Address;

        public bool IsConnected => Device.IsConnected;

        public event EventHandler Disconnected;

        private byte[] BATTERY_UUID = new byte[] { 0x2A, 0x19 };
        private byte[] SERIAL_UUID = new byte[] { 0x2A, 0x25 };
        private byte[] FIRMWARE_UUID = new byte[] { 0x2A, 0x26 };
        private byte[] ACCELERATION_UUID = new byte[] { 0x00, 0x00, 0x2A, 0x02, 0x00, 0x00, 0x40, 0x00, 0x80, 0x00, 0x08, 0x00, 0x70, 0xE1, 0xCC, 0xAD };

        /// <summary>
        /// Same bytes as FIRMWARE_UUID, so ReadVersion and ReadFirmware read the same
        /// characteristic.
        /// </summary>
        private byte[] VERSION_UUID = new byte[] { 0x2A, 0x26 };
        private byte[] BEEP_UUID = new byte[] { 0x2A, 0x06 };

        private byte[] KEY_UUID = new byte[] { 0x1E, 0x4A, 0x04, 0x19, 0x3C, 0x53, 0x3A, 0x17, 0xB4, 0x30, 0x7C, 0x6D, 0x08, 0xD5, 0x8F, 0x9E };
        private byte[] CHALLANGE_UUID = new byte[] { 0x00, 0x00, 0x2A, 0x01, 0x00, 0x00, 0x50, 0x00, 0x80, 0x00, 0x08, 0x00, 0x70, 0xE1, 0xCC, 0xAD };
        private byte[] RESPONSE_UUID = new byte[] { 0x00, 0x00, 0x2A, 0x02, 0x00, 0x00, 0x50, 0x00, 0x80, 0x00, 0x08, 0x00, 0x70, 0xE1, 0xCC, 0xAD };

        private byte[] BUTTON_UUID = new byte[] { 0x00, 0x00, 0x15, 0x24, 0x12, 0x12, 0xef, 0xde, 0x15, 0x23, 0x78, 0x5f, 0xea, 0xbc, 0xd1, 0x23 };
        private byte[] LED_UUID = new byte[] { 0x00, 0x00, 0x15, 0x25, 0x12, 0x12, 0xef, 0xde, 0x15, 0x23, 0x78, 0x5f, 0xea, 0xbc, 0xd1, 0x23 };

        /// <summary>
        /// Cached from the last lookup that found a handle. It is kept when a later lookup finds
        /// none.
        /// </summary>
        private ushort? batteryHandle = null; 

        /// <summary>
        /// The acceleration lookup runs once per instance. If it found nothing, later reads return
        /// null without searching again.
        /// </summary>
        private bool accelerationRequested = false;
        private ushort? accelerationHandle = null; 

        public GKDevice(IBTDevice device)
        {
            Device = device;
            // The sender is swapped for this wrapper, so handlers see the GKDevice rather than the
            // inner device.
            device.Disconnected += (s, e) => { Disconnected?.Invoke(this, e); };
            device.CharacteristicNotification += (s, e) => { CharacteristicNotification?.Invoke(this, e); };
        }

        /// <summary>
        /// Disposes the wrapped device too, so do not wrap a device that something else keeps
        /// using.
        /// </summary>
        public void Dispose()
        {
            Device.Dispose();
        }

        public bool Disconnect()
        {
            return Device.Disconnect();
        }

        public int? ReadRSSI()
        {
            return Device.ReadRSSI();
        }

#if !BLE_GEN2 // 004's older IBTDevice (037's build) has no such member.
        public Dictionary<ushort, byte[]> DiscoverAllCharacteristics(ushort handle)
        {
            return Device.DiscoverAllCharacteristics(handle);
        }
#endif

        public ushort[] FindCharacteristicHandle(byte[] uuid)
        {
            return Device.FindCharacteristicHandle(uuid);
        }

        public AttributeValue[] ReadCharacteristicValue(byte[] uuid)
        {
            return Device.ReadCharacteristicValue(uuid);
        }

        public byte[] ReadCharacteristicValue(ushort handle)
        {
            return Device.ReadCharacteristicValue(handle);
        }

        public bool WriteCharacteristicValue(byte[] uuid, byte[] data, bool command = false)
        {
            return Device.WriteCharacteristicValue(uuid, data, command);
        }

        public bool WriteCharacteristicValue(ushort handle, byte[] data, bool command = false)
        {
            return Device.WriteCharacteristicValue(handle, data, command);
        }

        public bool EnableCharacteristicNotification(byte[] uuid)
        {
            return Device.EnableCharacteristicNotification(uuid);
        }

        public bool EnableCharacteristicNotification(ushort charHandle)
        {
            return Device.EnableCharacteristicNotification(charHandle);
        }

        public bool DisableCharacteristicNotification(ushort charHandle)
        {
            return Device.DisableCharacteristicNotification(charHandle);
        }

        public bool Beep()
        {
            return Device.WriteCharacteristicValue(BEEP_UUID, new byte[] { 1 }, command: false);
        }

        public string ReadSerial()
        {
            var res = Device.ReadCharacteristicValue(SERIAL_UUID);
            // Only the first returned attribute is used. An empty value gives null rather than an
            // empty string.
            if (res != null && res.Length > 0 && res[0].Data.Length > 0)
            {
                return Encoding.UTF8.GetString(res[0].Data);
            }
            return null;
        }

        public string ReadFirmware()
        {
            var res = Device.ReadCharacteristicValue(FIRMWARE_UUID);
            if (res != null && res.Length > 0 && res[0].Data.Length > 0)
            {
                return Encoding.UTF8.GetString(res[0].Data);
            }
            return null;
        }

        public int? ReadAcceleration()
        {
            if(!accelerationRequested)
            {
                var handles = Device.FindCharacteristicHandle(ACCELERATION_UUID);
                if (handles != null && handles.Length > 0)
                {
                    accelerationHandle = handles[0];
                }
            }
            accelerationRequested = true;
            if (accelerationHandle != null)
            {
                byte[] res = Device.ReadCharacteristicValue(accelerationHandle.Value);
                if (res != null && res.Length >= 2)
                {
                    // Reads the first two bytes in host byte order and ignores any extra bytes.
                    // Fewer than two bytes give null.
                    return BitConverter.ToUInt16(res, 0);
                }
            }
            return null;
        }

        public int? ReadBattery()
        {
            var handles = this.Device.FindCharacteristicHandle(BATTERY_UUID);
            if (handles != null && handles.Length > 0)
            {
                batteryHandle = handles[0];
            }
            if (batteryHandle != null)
            {
                var res = Device.ReadCharacteristicValue(batteryHandle.Value);
                if (res != null && res.Length > 0)
                {
                    // Only the first byte of the value is returned, as 0..255.
                    return res[0];
                }
            }
            return null;
        }

        public string ReadVersion()
        {
            var res = Device.ReadCharacteristicValue(VERSION_UUID);
            if (res != null && res.Length > 0 && res[0].Data.Length > 0)
            {
                return Encoding.UTF8.GetString(res[0].Data);
            }
            return null;
        }

        /// <summary>
        /// The key must be exactly 16 bytes. A null key throws NullReferenceException at the length
        /// check.
        /// </summary>
        public bool WriteKey(byte[] key)
        {
            if(key.Length != 16)
            {
                throw new ArgumentException("key");
            }
            return Device.WriteCharacteristicValue(KEY_UUID, key, command: false);
        }

        public bool WriteChallange(byte[] challange)
        {
            if(challange.Length != 16)
            {
                throw new ArgumentException("challange");
            }
            return Device.WriteCharacteristicValue(CHALLANGE_UUID, challange, command: false);
        }

        public byte[] ReadChallangeResponse()
        {
            var res = Device.ReadCharacteristicValue(RESPONSE_UUID);
            if (res != null && res.Length > 0)
            {
                return res[0].Data;
            }
            return null;
        }

        /// <summary>
        /// Looks up the handle on every call and returns false when the characteristic is not
        /// present.
        /// </summary>
        public bool EnableButtonPressNotificaitons()
        {
            var handles = Device.FindCharacteristicHandle(BUTTON_UUID);
            if (handles == null || handles.Length == 0)
            {
                return false;
            }
            return Device.EnableCharacteristicNotification(handles[0]);
        }

        public bool DisableButtonPressNotificaitons()
        {
            var handles = Device.FindCharacteristicHandle(BUTTON_UUID);
            if (handles == null || handles.Length == 0)
            {
                return false;
            }
            return Device.DisableCharacteristicNotification(handles[0]);
        }

        /// <summary>
        /// AES-128 in ECB mode with zero padding. ECB ignores the IV, and the key must be 16 bytes.
        /// A 16-byte input gives 16 bytes of output; a 20-byte input is padded to 32.
        /// </summary>
        public static byte[] Encrypt(byte[] input, byte[] key)
        {
            var aes = new AesManaged
            {
                KeySize = 128,
                Key = key,
                BlockSize = 128,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.Zeros,
                IV = new byte[16]
            };
            var transform = aes.CreateEncryptor(aes.Key, aes.IV);
            return transform.TransformFinalBlock(input, 0, input.Length);
        }

        /// <summary>
        /// Fills count bytes from the system cryptographic generator. The default of 16 matches the
        /// key and challenge length.
        /// </summary>
        public static byte[] GenerateCryptoRandom(int count = 16)
        {
            var randomNumberGen = new RNGCryptoServiceProvider();
            byte[] randomNumber = new byte[count];
            randomNumberGen.GetBytes(randomNumber);
            return randomNumber;
        }
    }
}
