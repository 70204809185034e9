/*
 * Wraps an IBLEDevice, forwards each interface member to it, and adds device-specific helpers that
 * read and write fixed characteristic UUIDs. Reads by UUID take only the first AttributeValue and
 * return its bytes as UTF-8 text or as raw data. Reads by handle first resolve a handle with
 * FindCharacteristicHandle and use the first match. Two handles are kept in fields: the
 * acceleration handle is looked up once per instance, and the battery handle is looked up again on
 * each call. The static Encrypt and GenerateCryptoRandom produce 16-byte blocks, the only length
 * that WriteKey and WriteChallange accept.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace GateKeeper.BLE.Devices
{
    public class GKBLEDevice : IBLEDevice
    {
        /// <summary>
        /// Last battery handle found; kept across calls so that when a later lookup in ReadBattery
        /// finds nothing, the earlier handle is still read.
        /// </summary>
        private Nullable<ushort> batteryHandle = null;

        /// <summary>
        /// Set by the first ReadAcceleration call whether or not a handle was found, so the handle
        /// lookup runs at most once per instance.
        /// </summary>
        private bool accelerationRequested = false;
        private Nullable<ushort> accelerationHandle = null;

        public IBLEDevice Device { get; private set; }
        public IBLEAdapter Adapter { get { return Device.Adapter; } }
        public BTAddress Address { get { return Device.Address; } }

        public bool IsConnected { get { return Device.IsConnected; } }

        public event EventHandler Disconnected;
        public event EventHandler<ValueNotificationEventArgs> CharacteristicNotification;

        /// <summary>
        /// These arrays are passed to the inner device unchanged, and each helper below is bound to
        /// one of them.
        /// </summary>
        private byte[] BATTERY_UUID = new byte[] { 0x2a,0x19 };
        private byte[] SERIAL_UUID = new byte[] { 0x2a,0x25 };
        private byte[] FIRMWARE_UUID = new byte[] { 0x2a,0x26 };
        private byte[] ACCELERATION_UUID = new byte[] { 0x00,0x00,0x2a,0x02, 0x00,0x00,0x40,0x00, 0x80,0x00,0x08,0x00, 0x70,0XE1,0XCC,0XAD };
        private byte[] VERSION_UUID = new byte[] { 0x2a,0x26 };
        private byte[] BEEP_UUID = new byte[] { 0x2a,0x06 };
        private byte[] KEY_UUID = new byte[] { 0x4C,0x24,0x37,0x57, 0x74,0x01,0x08,0x49, 0x8B,0x01,0x28,0x26, 0x14,0xF7,0xDF,0x9B };
        private byte[] CHALLANGE_UUID = new byte[] { 0x00,0x00,0x2a,0x01, 0x00,0x00,0x50,0x00, 0x80,0x00,0x08,0x00, 0x70,0XE1,0XCC,0XAD };
        private byte[] RESPONSE_UUID = new byte[] { 0x00,0x00,0x2a,0x02, 0x00,0x00,0x50,0x00, 0x80,0x00,0x08,0x00, 0x70,0XE1,0XCC,0XAD };
        private byte[] BUTTON_UUID = new byte[] { 0x00,0x00, 0x15,0x24, 0x12,0x12, 0xef,0xde, 0x15,0x23, 0x78,0x5f,0xea,0xbc,0xd1,0x23 };
        private byte[] LED_UUID = new byte[] { 0x00,0x00, 0x15,0x25, 0x12,0x12, 0xef,0xde, 0x15,0x23, 0x78,0x5f,0xea,0xbc,0xd1,0x23 };

        /// <summary>
        /// Re-raises the inner device's events with this wrapper as sender, so subscribers receive
        /// the GKBLEDevice rather than the wrapped object; the lambdas also give the inner device a
        /// reference to this wrapper.
        /// </summary>
        public GKBLEDevice(IBLEDevice device)
        {
            this.Device = device;

            device.Disconnected += (s, e) =>
            {
                this.Disconnected?.Invoke(this, e);
            };

            device.CharacteristicNotification += (s, e) =>
            {
                this.CharacteristicNotification?.Invoke(this, e);
            };
        }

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

        public Dictionary<ushort, byte[]> DiscoverAllCharacteristics(ushort handle)
        {
            return Device.DiscoverAllCharacteristics(handle);
        }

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
            // Writes the single byte 0x01 to the beep characteristic, with the command flag left
            // at its default of false.
            return Device.WriteCharacteristicValue(BEEP_UUID, new byte[] { 0x01 });
        }

        public string ReadSerial()
        {
            var values = Device.ReadCharacteristicValue(SERIAL_UUID);
            // Only the first returned value is used; a null result, an empty result and a
            // zero-length first value all give null rather than an empty string.
            if (values == null || values.Length == 0 || values[0].Data.Length == 0)
                return null;

            return Encoding.UTF8.GetString(values[0].Data);
        }

        public string ReadFirmware()
        {
            var values = Device.ReadCharacteristicValue(FIRMWARE_UUID);
            if (values == null || values.Length == 0 || values[0].Data.Length == 0)
                return null;

            return Encoding.UTF8.GetString(values[0].Data);
        }

        public int? ReadAcceleration()
        {
            if(!accelerationRequested)
            {
                // The lookup runs only on the first call; when it finds nothing, later calls
                // return null without searching again.
                var handles = Device.FindCharacteristicHandle(ACCELERATION_UUID);
                if(handles != null && handles.Length != 0)
                {
                    accelerationHandle = handles[0];
                }
            }

            accelerationRequested = true;

            if (accelerationHandle.HasValue)
            {
                var valueData = Device.ReadCharacteristicValue(accelerationHandle.Value);
                // Two bytes are read as an unsigned 16-bit value in the machine's byte order; on a
                // little-endian host the bytes 0x10, 0x02 give 0x0210, which is 528. Extra bytes
                // are ignored, and fewer than two give null.
                if(valueData != null && valueData.Length >= 2)
                    return BitConverter.ToUInt16(valueData, 0);
            }

            return null;
        }

        public int? ReadBattery()
        {
            // The lookup runs on every call; if it finds nothing, the handle from an earlier
            // successful lookup is still used.
            var handles = Device.FindCharacteristicHandle(BATTERY_UUID);
            if (handles != null && handles.Length != 0)
            {
                batteryHandle = handles[0];
            }

            if (batteryHandle.HasValue)
            {
                var value = Device.ReadCharacteristicValue(batteryHandle.Value);
                if (value != null && value.Length != 0)
                {
                    // Only the first byte is returned, so the result is always between 0 and 255.
                    return value[0];
                }
            }
            
            return null;
        }

        public string ReadVersion()
        {
            var values = Device.ReadCharacteristicValue(VERSION_UUID);
            if (values == null || values.Length == 0 || values[0].Data.Length == 0)
                return null;

            return Encoding.UTF8.GetString(values[0].Data);
        }

        public bool WriteKey(byte[] key)
        {
            // Exactly 16 bytes are required and any other length throws ArgumentException; a null
            // key throws NullReferenceException at the length check.
            if (key.Length != 16)
                throw new ArgumentException("key");

            return Device.WriteCharacteristicValue(KEY_UUID, key);
        }

        public bool WriteChallange(byte[] challange)
        {
            // Same 16-byte rule as WriteKey; GenerateCryptoRandom with its default count produces
            // a challenge of this size.
            if (challange.Length != 16)
                throw new ArgumentException("challange");
            
            return Device.WriteCharacteristicValue(CHALLANGE_UUID, challange);
        }

        public byte[] ReadChallangeResponse()
        {
            var values = Device.ReadCharacteristicValue(RESPONSE_UUID);
            // Unlike the text readers, this returns an empty first value as it is; null comes back
            // only when no value is read at all.
            if (values != null && values.Length != 0)
            {
                return values[0].Data;
            }

            return null;
        }

        public bool EnableButtonPressNotificaitons()
        {
            // The handle is looked up on every call and is not cached; false means either no
            // handle was found or the inner device refused the request.
            var handles = Device.FindCharacteristicHandle(BUTTON_UUID);
            if (handles == null || handles.Length == 0)
                return false;

            return Device.EnableCharacteristicNotification(handles[0]);
        }

        public bool DisableButtonPressNotificaitons()
        {
            var handles = Device.FindCharacteristicHandle(BUTTON_UUID);
            if (handles == null || handles.Length == 0)
                return false;

            return Device.DisableCharacteristicNotification(handles[0]);
        }

        public static byte[] Encrypt(byte[] input, byte[] key)
        {
            // AES with a 128-bit block in ECB mode, so each 16-byte block of input is encrypted on
            // its own. Zero padding turns a 20-byte input into 32 bytes of output, while a 16-byte
            // input gives exactly 16. The IV has no effect in ECB mode.
            var cryptoService = new AesManaged();
            cryptoService.KeySize = 128;
            cryptoService.Key = key;
            cryptoService.BlockSize = 128;
            cryptoService.Mode = CipherMode.ECB;
            cryptoService.Padding = PaddingMode.Zeros;
            cryptoService.IV = new byte[16];    // zeros
            return cryptoService.CreateEncryptor(cryptoService.Key, cryptoService.IV).TransformFinalBlock(input, 0, input.Length);
        }

        public static byte[] GenerateCryptoRandom(int count = 16)
        {
            var container = new byte[count];
            // Fills count bytes from the platform's cryptographic random generator and disposes
            // the provider right after use.
            using (var csp = new RNGCryptoServiceProvider())
            {
                csp.GetBytes(container);
            }

            return container;
        }
    }
}
