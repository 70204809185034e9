/*
 * Watches WMI for USB controller-device associations being created or deleted, polling every
 * POLLING_INTERVAL_SECONDS. It raises DeviceInserted or DeviceRemoved only when the added or
 * removed device id matches one fixed VID/PID string. Start creates and starts both watchers, and
 * Stop detaches, stops and disposes them, so Stop must follow a Start. Events carry a null sender
 * and null args and come from the watchers' threads.
 */
using System;
using System.Management;

namespace GateKeeper.BLE.Serial
{
    class DeviceChangeNotifier
    {
        public event EventHandler DeviceInserted;
        public event EventHandler DeviceRemoved;

        /// <summary>
        /// Used as the WITHIN interval of both queries, so a change can be reported up to this many
        /// seconds after it happens.
        /// </summary>
        private const int POLLING_INTERVAL_SECONDS = 2;

        private ManagementEventWatcher deviceArrivedWatcher;
        private ManagementEventWatcher deviceRemovedWatcher;

        public void Start()
        {
            AddDeviceArrivedHandler();
            AddDeviceRemovedHandler();
        }

        public void Stop() {
            deviceArrivedWatcher.EventArrived -= DeviceArrivedHandler;
            deviceArrivedWatcher.Stop();
            deviceArrivedWatcher.Dispose();
            deviceRemovedWatcher.EventArrived -= DeviceRemovedHandler;
            deviceRemovedWatcher.Stop();
            deviceRemovedWatcher.Dispose();
        }

        private void DeviceArrivedHandler(object o, EventArrivedEventArgs e)
        {
            // Dependent holds the PnP entity path. The code cuts it from the last "USB\\" up to
            // the last "\\" to keep the VID/PID part and drop the instance suffix. With the sample
            // Dependent below, the suffix 6&5a23208&0&1 is removed and the remaining id differs
            // from the target, so no event is raised.
            var target = (string)((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties["Dependent"].Value;
            var usbIndex = target.LastIndexOf(@"USB\\");
            if (usbIndex >= 0)
            {
                var updatedDevice = target.Substring(usbIndex);
                var vidpid = updatedDevice.Substring(0, updatedDevice.LastIndexOf(@"\\"));
                if (vidpid == @"USB\\VID_0451&PID_16AA")
                {
                  if (DeviceInserted != null)
                      DeviceInserted(null, null);
                }
            }
        }

        private void DeviceRemovedHandler(object o, EventArrivedEventArgs e)
        {
            // Same extraction as DeviceArrivedHandler; BTAdapter re-checks the ports itself before
            // disconnecting.
            var target = (string)((ManagementBaseObject)e.NewEvent["TargetInstance"]).Properties["Dependent"].Value;
            var usbIndex = target.LastIndexOf(@"USB\\");
            if (usbIndex >= 0)
            {
                var updatedDevice = target.Substring(usbIndex);
                var vidpid = updatedDevice.Substring(0, updatedDevice.LastIndexOf(@"\\"));
                if (vidpid == @"USB\\VID_0451&PID_16AA")
			    {
	                if (DeviceRemoved != null)
    	                DeviceRemoved(null, null);
                }
            }
        }

        // USBControllerDevice is the association class
        //            Antecedent="\\\\...\\root\\cimv2:Win32_USBController.DeviceID=\"USB\\\\ROOT_HUB_001a80\\\\5&1d5f766e&0\""
        //            Dependent="\\\\...\\root\\cimv2:Win32_PnPEntity.DeviceID=\"USB\\\\VID_04D8&PID_0054\\\\6&5a23208&0&1\"" />
        private void AddDeviceArrivedHandler()
        {
            var scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true; // sets required privilege
            var query = new WqlEventQuery();
            query.EventClassName = "__InstanceCreationEvent";
            query.WithinInterval = new TimeSpan(0, 0, POLLING_INTERVAL_SECONDS);
            // Both watchers share scope, interval and condition and differ only in the event
            // class, creation versus deletion.
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
            deviceArrivedWatcher = new ManagementEventWatcher(scope, query);
            deviceArrivedWatcher.EventArrived += DeviceArrivedHandler;
            deviceArrivedWatcher.Start();
        }

        private void AddDeviceRemovedHandler()
        {
            var scope = new ManagementScope(@"root\CIMV2");
            scope.Options.EnablePrivileges = true; // sets required privilege
            var query = new WqlEventQuery();
            query.EventClassName = "__InstanceDeletionEvent";
            query.WithinInterval = new TimeSpan(0, 0, POLLING_INTERVAL_SECONDS);
            query.Condition = @"TargetInstance ISA 'Win32_USBControllerdevice'";
            deviceRemovedWatcher = new ManagementEventWatcher(scope, query);
            // The handler is attached before Start so no event is missed, and Stop detaches it
            // before disposing.
            deviceRemovedWatcher.EventArrived += DeviceRemovedHandler;
            deviceRemovedWatcher.Start();
        }
    }
}
