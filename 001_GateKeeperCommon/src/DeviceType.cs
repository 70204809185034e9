using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Common
{
    /// <summary>
    /// The kind of authenticating device a user holds. The first values are those the hub and the
    /// dock app share; later members are appended.
    /// </summary>
    public enum DeviceType
    {
        [Display(Name = "GKCHAIN")]
        GKChain = 0,
        [Display(Name = "HALBERD")]
        Halberd = 1,
        [Display(Name = "ANDROID")]
        Android = 2,
        [Display(Name = "IPHONE")]
        IPhone = 3,
        [Display(Name = "GKBADGE")]
        GKBadge = 4,
        [Display(Name = "SUPERUSER")]
        SuperUser = 5,
        [Display(Name = "FINGERPRINT")]
        Fingerprint = 6,
        [Display(Name = "SMARTCARD")]
        SmartCard = 7,
        [Display(Name = "GATEKEEPER")]
        GateKeeper = 8,
        [Display(Name = "CLIQUE")]
        CliqUE = 9,
        [Display(Name = "CLIQUEBURN")]
        CliqUEBurn = 10,
        [Display(Name = "ECO")]
        ECO = 11,
        [Display(Name = "ECOBURN")]
        ECOBurn = 12,
        [Display(Name = "IPAD")]
        IPad = 13,
        [Display(Name = "COD")]
        COD = 14,
        [Display(Name = "SMARTCARDCSP")]
        SmartCardCSP = 15,
        [Display(Name = "NONE")]
        None = 16,
        [Display(Name = "UNKNOWN")]
        Unknown = 17,
        [Display(Name = "SMARTTOKEN")]
        SmartToken = 18,
        [Display(Name = "BLUETOOTHTOKEN")]
        BluetoothToken = 19,
        [Display(Name = "BLUETOOTHMIFARE")]
        BluetoothMIFARE = 20,
        [Display(Name = "BLUETOOTHBEACON")]
        BluetoothBeacon = 21,
        [Display(Name = "NFC")]
        NFC = 22,
        [Display(Name = "OTP")]
        OTP = 23,
        [Display(Name = "TOTP")]
        TOTP = 24,
        [Display(Name = "PASSPHRASE")]
        Passphrase = 25,
        [Display(Name = "PENDROP")]
        Pendrop = 26,
        [Display(Name = "SENION")]
        Senion = 27,
        [Display(Name = "BAND")]
        Band = 28,
        [Display(Name = "WATCH")]
        Watch = 29,
        [Display(Name = "VBANDWIDTHTAG")]
        VBandwidthTag = 30,
        [Display(Name = "MOBILEPHONE")]
        MobilePhone = 31,
        [Display(Name = "THERMOMETER")]
        Thermometer = 32,
        // The client's names (011) for the same kinds: phones, the Bluetooth tokens, the smart card, the MIFARE
        // chain, beacons, the watch and the phone app.
        iPhone = IPhone,
        iOS = IPhone,
        GKBT = GKChain,
        GKBTPlus = Halberd,
        GKSmartCard = SmartCard,
        miGKChain = BluetoothMIFARE,
        GateKeeperBeacon = BluetoothBeacon,
        GateKeeperBeaconPro = BluetoothBeacon,
        GateKeeperWatch = Watch,
        NativeApp = MobilePhone,

        // The names the logon-screen clients (015, 018, 020) give these types: Bluetooth tokens,
        // phones and tablets, the smart card read by this computer.
        BT_JINJIANG = BluetoothToken,
        BT_FEITIAN_AB32 = BluetoothMIFARE,
        BT_FEITIAN_AB48 = BluetoothBeacon,
        BT_FEITIAN_AB65 = SmartToken,
        AndroidMobile = Android,
        Mobile = Android,
        iOSMobile = IPhone,
        VirtualMobile = IPhone,
        IOS = IPhone,
        AndroidTablet = COD,
        Wearable = COD,
        iOSTablet = IPad,
        Tablet = IPad,
        GateKeeperApp = MobilePhone,
        PIV = SmartCard,
        CAC = SmartCardCSP,
        Windows = SmartCardCSP,
        ClientComputer = SmartCardCSP,
        WindowsLocalMachine = SmartCardCSP
    }
}
