using GateKeeper.Common;
using System;

namespace GateKeeper.BLE
{
    /// <summary>
    /// GK ADV Data
    /// </summary>
    public struct GKScanData
    {
        /// <summary>
        /// acquired date
        /// </summary>
        public DateTime Time;

        /// <summary>
        /// Device
        /// </summary>
        public DeviceType DeviceType;

        /// <summary>
        /// Device ID
        /// </summary>
        public string DeviceID;

        /// <summary>
        /// Received signal strength
        /// </summary>
        public int RSSI;

        /// <summary>
        /// Motion
        /// </summary>
        public int Motion;

        /// <summary>
        /// バッテリー残量
        /// </summary>
        public int Battery;

        /// <summary>
        /// FWバージョン
        /// </summary>
        public int FirmwareVersion;

        /// <summary>
        /// ボタン押下情報
        /// </summary>
        public int Button;

        /// <summary>
        /// 広告モード
        /// </summary>
        public int AdvMode;

        /// <summary>
        /// モーション取得カウント
        /// </summary>
        public UInt16 Count;

        /// <summary>
        /// OTP
        /// </summary>
        public UInt32 OTP;

        /// <summary>
        /// Lists every field in declaration order except Time, so two readings of the same device
        /// differ here only by their values.
        /// </summary>
        public override string ToString()
        {
            // Count and OTP are unsigned and print as plain decimal numbers; a default value
            // prints as zero in every numeric field, and a null DeviceID prints as empty text.
            return string.Format("Type={0}, ID={1}, RSSI={2}, Motion={3}, Battery={4}, Version={5}, Button={6}, AdvMode={7}, Count={8}, OTP={9}",
                DeviceType, DeviceID, RSSI, Motion, Battery, FirmwareVersion, Button, AdvMode, Count, OTP);
        }
    }
}
