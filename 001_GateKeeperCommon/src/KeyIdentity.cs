/*
 * Identifies a key by either a Bluetooth address or a pair ID string, and exposes whichever was
 * given as the Identity string together with its KeyType. KeyIdentityConverter rebuilds an
 * instance from a JSON object with KeyType and Identity members, the two public properties that
 * default serialization writes. It picks the constructor from the parsed KeyType.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using GateKeeper.BLE;

namespace GateKeeper.Common
{
    public class KeyIdentity {
        private Nullable<BTAddress> _address;
        private string _pairId;
        private GateKeeperKeyType _keyType;

        private Nullable<BTAddress> Address {
            get {
                return _address;
            }
            set {
                _address = value;
            }
        }

        private string PairID {
            get {
                return _pairId;
            }
            set {
                _pairId = value;
            }
        }

        public string Identity {
            get {
                // An instance built from an address yields the address's own text; otherwise it
                // yields PairID, which is null if null was passed in.
                return Address.HasValue ? Address.ToString() : (string)PairID;
            }
        }

        public GateKeeperKeyType KeyType {
            get {
                return _keyType;
            }
            private set {
                _keyType = value;
            }
        }

        public KeyIdentity(BTAddress address) {
            Address = address;
            KeyType = GateKeeperKeyType.Address;
        }

        public KeyIdentity(string pairID) {
            PairID = pairID;
            KeyType = GateKeeperKeyType.PairID;
        }
        
        public override string ToString() {
            return Identity;
        }
    }

    public class KeyIdentityConverter : JsonConverter {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(KeyIdentity);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try {
                JObject jo = JObject.Load(reader);
                String ktString = (String)jo["KeyType"];
                // Enum.Parse accepts a member name or a numeric string. An unknown name throws
                // ArgumentException and a missing KeyType throws ArgumentNullException, and the
                // catch below handles neither.
                GateKeeperKeyType keyType = (GateKeeperKeyType)Enum.Parse(typeof(GateKeeperKeyType), ktString);
                String address = (String)jo["Identity"];

                if (keyType == GateKeeperKeyType.Address) {
                    return new KeyIdentity(BTAddress.Parse(address));
                }
                else {
                    return new KeyIdentity(address);
                }
            }
            catch (JsonReaderException) {
                // Only a reader error becomes null, such as a current token that is not a JSON
                // object.
                return null;
            }
        }

        /// <summary>
        /// CanWrite is false, so the serializer uses its default writing for KeyIdentity and
        /// never calls WriteJson, which always throws.
        /// </summary>
        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
