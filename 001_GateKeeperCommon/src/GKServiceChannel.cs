/*
 * Defines the control contract a client uses to talk to the service over a local named pipe,
 * covering key login, scanning, registration, and reading or changing settings. Each property
 * exposes its accessors as separate operations, so every get or set is one call across the pipe.
 */
using System;
using System.ServiceModel;

namespace GateKeeper.Common
{
    public static class GKServiceChannel
    {
        /// <summary>
        /// Client and host must both use this address, and a net.pipe address only reaches
        /// processes on the same machine.
        /// </summary>
        public const String SERVICE_CHANNEL_URI = "net.pipe://localhost/GateKeeperChannel";
    }

    [ServiceContract(Name = "GKControl", Namespace = "http://service.vendor.example/gk")]
    public interface IGKServiceChannel
    {
        [OperationContract]
        Boolean ServiceConnected();

        [OperationContract]
        Boolean Login(String pin);

        [OperationContract]
        DeviceInfo[] Scan(UInt32 iterations);

        [OperationContract]
        void DisconnectKey(Boolean suppressLock);

        [OperationContract]
        Boolean IsKeyRegistered(String address);

        [OperationContract]
        Boolean RegisterKey(CredentialInfo info);

        [OperationContract]
        Boolean UnregisterKey(Boolean suppressLock);

        /// <summary>
        /// Getter-only properties like this one are read-only to clients, because with no setter
        /// operation they can't be changed across the pipe.
        /// </summary>
        DecisionType LastDecision { [OperationContract] get; }

        Boolean IsDongleConnected { [OperationContract] get; }

        Guid? ConnectedID { [OperationContract] get; }

        DeviceInfo ConnectedDevice { [OperationContract] get; }

        /// <summary>
        /// Reading returns a serialized copy, so editing its fields has no effect until the object
        /// is assigned back through the setter.
        /// </summary>
        CredentialInfo ConnectedCredentialInfo { [OperationContract] get; [OperationContract] set; }

        Boolean AutoLock { [OperationContract] get; [OperationContract] set; }

        Boolean AutoUnlock { [OperationContract] get; [OperationContract] set; }

        Boolean PreventTimeout { [OperationContract] get; [OperationContract] set; }

        Int32 LockDistance { [OperationContract] get; [OperationContract] set; }

        Boolean AllowUnsignedSSL { [OperationContract] get; [OperationContract] set; }

        Boolean OverrideRegistrySettings { [OperationContract] get; [OperationContract] set; }

        Uri Server { [OperationContract] get; [OperationContract] set; }

        String APIKey { [OperationContract] get; [OperationContract] set; }

        Boolean OverrideServerSettings { [OperationContract] get; [OperationContract] set; }

        Boolean RegistrationEnabled { [OperationContract] get; [OperationContract] set; }

        Boolean AutoUnlockEnabled { [OperationContract] get; [OperationContract] set; }

        Boolean AutoLockEnabled { [OperationContract] get; [OperationContract] set; }

        Boolean IsEnterprise { [OperationContract] get; }
    }
}
