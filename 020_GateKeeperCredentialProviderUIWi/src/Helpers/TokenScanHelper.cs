using System;
using System.Threading;
using System.Threading.Tasks;
using GateKeeper.Common;
using GateKeeper.Common.LocalServerDto;
using GateKeeper.DataService.Windows;

namespace GateKeeper.CredentialProviderUI.Windows.Helpers
{
    /// <summary>
    /// The kinds of token the registration pages register; the service takes them as device types.
    /// </summary>
    public enum TokenTypes
    {
        HALBERD = DeviceType.Halberd,
        ANDROID = DeviceType.Android,
        IOS = DeviceType.IPhone,
        SMARTCARD = DeviceType.SmartCard
    }

    /// <summary>
    /// Finds the token being registered, as the main client's add-token drawer does: a Bluetooth token or phone
    /// nearby by the serial the user typed, or the smart card on the reader.
    /// </summary>
    public static class TokenScanHelper
    {
        /// <summary>
        /// The device ID of the nearby, unregistered token with this serial (for a phone its readable address, which
        /// stands for both), or null after onError has been told why.
        /// </summary>
        public static async Task<string> ScanForToken(string serialNumber, Action<string> onError)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                onError("Please enter the serial number");
                return null;
            }

            var result = await APICalls.NearbyDevices();
            if (!result.Succeeded)
            {
                onError(result.ErrorMessage);
                return null;
            }

            foreach (NearbyDeviceInfoDto device in result.Data)
            {
                bool phone = device.DeviceType == DeviceType.iPhone || device.DeviceType == DeviceType.Android;
                string serial = phone ? GateKeeperDeviceHelper.GetHumanReadibleDeviceMac(device.Serial) : device.Serial;
                if (string.Equals(serial, serialNumber, StringComparison.OrdinalIgnoreCase))
                {
                    if (device.Registered)
                    {
                        onError("This token is already registered");
                        return null;
                    }
                    return phone ? serial : device.DeviceID;
                }
            }

            onError(result.Data.Count == 0 ? "Could not find any tokens." : "Unable to find this token");
            return null;
        }

        /// <summary>
        /// Asks for the card on the reader each second until cancelled. A card not seen just before goes to
        /// onScanned, or, when it is registered already, null goes to onScanned after onError.
        /// </summary>
        public static void ScanForCard(CancellationToken cancellationToken, Action<NFCDeviceInfoDto> onScanned, Action<string> onError)
        {
            SafeTask.Run(async () =>
            {
                string lastDeviceID = null;
                while (!cancellationToken.IsCancellationRequested)
                {
                    var result = await APICalls.NearbyNFCDevice();
                    NFCDeviceInfoDto card = result.Succeeded ? result.Data : null;
                    if (string.IsNullOrEmpty(card?.DeviceID))
                    {
                        lastDeviceID = null;
                    }
                    else if (card.DeviceID != lastDeviceID)
                    {
                        lastDeviceID = card.DeviceID;
                        if (card.Registered)
                        {
                            onError("This smart card is already registered");
                            onScanned(null);
                        }
                        else
                        {
                            onScanned(card);
                        }
                    }
                    await Task.Delay(1000, cancellationToken);
                }
            }, "TokenScanHelper::ScanForCard", cancellationToken);
        }
    }
}
