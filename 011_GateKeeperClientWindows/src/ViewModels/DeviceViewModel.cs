/*
 * Holds the editable fields of one device record for data binding, and each setter stores its
 * value and raises a change notification under its own name. When the shared DataProvider reports
 * a session lock, ClearData wipes the identifying and PIN fields, so values typed into the form
 * don't outlast the lock.
 */
using GateKeeper.Common;
using GateKeeper.DataService.Windows;
using System;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.ViewModels
{
    internal class DeviceViewModel : ViewModelBase
    {
        public Guid ID
        {
            get => _id;
            set
            {
                _id = value;
                OnPropertyChanged(nameof(ID));
            }
        }
        public string Type
        {
            get => _type;
            set
            {
                _type = value;
                OnPropertyChanged(nameof(Type));
            }
        }
        public string SerialNumber
        {
            get => _serialNumber;
            set
            {
                _serialNumber = value;
                OnPropertyChanged(nameof(SerialNumber));
            }
        }
        public string Pin
        {
            get => _pin;
            set
            {
                _pin = value;
                OnPropertyChanged(nameof(Pin));
            }
        }
        public string ConfirmPin
        {
            get => _confirmPin;
            set
            {
                _confirmPin = value;
                OnPropertyChanged(nameof(ConfirmPin));
            }
        }
        public string DeviceID
        {
            get => _deviceID;
            set
            {
                _deviceID = value;
                OnPropertyChanged(nameof(DeviceID));
            }
        }

        Guid _id;
        string _type;
        string _serialNumber;
        string _pin;
        string _confirmPin;
        string _deviceID;

        /// <summary>
        /// Each instance registers with the provider singleton when it is created, so every live
        /// instance is wiped whenever a session lock event arrives.
        /// </summary>
        public DeviceViewModel()
        {
            DataProvider.Instance.OnSessionLockEventReceived += Instance_OnSessionLockEventRecevied;
        }

        private void Instance_OnSessionLockEventRecevied(object sender, LockEventReceivedEventArgs e)
        {
            ClearData();
        }

        /// <summary>
        /// Public, so a caller can also reset the form directly. ID goes back to Guid.Empty and the
        /// string fields become empty rather than null. Type keeps its current value.
        /// </summary>
        public void ClearData()
        {
            ID = Guid.Empty;
            SerialNumber = string.Empty;
            Pin = string.Empty;
            ConfirmPin = string.Empty;
            DeviceID = string.Empty;
        }
    }
}
