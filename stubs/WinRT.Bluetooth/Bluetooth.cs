// Stands in for the Windows Runtime types Windows.Foundation.TypedEventHandler and
// Windows.Devices.Bluetooth.BluetoothError (Windows 10 SDK). Compile stand-in only.
namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothError
    {
        Success,
        RadioNotAvailable,
        ResourceInUse,
        DeviceNotConnected,
        OtherError,
        DisabledByPolicy,
        NotSupported,
        DisabledByUser,
        ConsentRequired,
        TransportNotSupported
    }
}
