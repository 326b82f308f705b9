/*
 * Watches Windows Plug and Play devices through WMI and raises the base class's connect and
 * disconnect events for supported devices. Start first queries all current PnP entities and
 * reports the matching ones, then subscribes to two WQL event watchers for device creation and
 * deletion. Connections are reported only for supported devices of the Rndis type, with a serial
 * number taken from the parent device's ID, while disconnections carry only the device ID.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Management;
using TransferAgentService.Windows;
using TransferAgentService.Windows.Management;

namespace TransferAgentService
{
    public class UsbCameraMonitorWin : UsbCameraMonitorBase
    {
        /// <summary>
        /// WITHIN 2 makes WMI poll for new Win32_PnPEntity instances every 2 seconds, so an event
        /// can lag the hardware change by up to that long.
        /// </summary>
        private const string CONNECTED_EVENT_QUERY =
            "SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";

        private const string DISCONNECTED_EVENT_QUERY =
            "SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity'";

        readonly ILogger Logger;
        readonly IManagementEventWatcher ConnectedWatcher;
        readonly IManagementEventWatcher DisconnectedWatcher;
        readonly IManagementObjectSearcher PnpDevicesSearcher;

        public override void Start()
        {
            ScanForConnectedDevices();
            StartMonitoring();
        }

        public override void Stop()
        {
            Logger.LogDebug("Stopping USB Monitoring");
            // Detaching the handlers here means a later Start can attach them again without
            // registering them twice.
            ConnectedWatcher.EventArrived -= ConnectedEventHandler;
            DisconnectedWatcher.EventArrived -= DisconnectedEventHandler;

            ConnectedWatcher.Stop();
            DisconnectedWatcher.Stop();
        }

        public UsbCameraMonitorWin(
            ILogger<UsbCameraMonitorWin> logger,
            IManagementEventWatcher connectedWatcher = null,
            IManagementEventWatcher disconnectedWatcher = null,
            IManagementObjectSearcher pnpDevicesSearcher = null
            )
        {
            Logger = logger;
            // Any watcher or searcher not supplied is built here from the WQL queries and the
            // Win32_PnPEntity class.
            ConnectedWatcher = connectedWatcher ?? new ManagementEventWatcherWrapper(new ManagementEventWatcher(new WqlEventQuery(CONNECTED_EVENT_QUERY)));
            DisconnectedWatcher = disconnectedWatcher ?? new ManagementEventWatcherWrapper(new ManagementEventWatcher(new WqlEventQuery(DISCONNECTED_EVENT_QUERY)));
            PnpDevicesSearcher = pnpDevicesSearcher ?? new ManagementObjectSearcherWrapper("Win32_PnPEntity");
        }

        private void StartMonitoring()
        {
            Logger.LogDebug("Starting USB Monitoring");
            ConnectedWatcher.EventArrived += ConnectedEventHandler;
            DisconnectedWatcher.EventArrived += DisconnectedEventHandler;

            ConnectedWatcher.Start();
            DisconnectedWatcher.Start();
        }

        private void ConnectedEventHandler(object sender, IEventArrivedArgs e)
        {
            var device = new PnpDeviceWrapper(e.Instance);
            // Only a supported device of the Rndis type counts as a camera connection; Composite
            // and Other devices are ignored.
            if (device.IsSupported() && device.GetDeviceType() == DeviceType.Rndis)
            {
                var deviceId = device.DeviceID;
                HandleRndisConnection(deviceId);
            }
        }

        private void DisconnectedEventHandler(object sender, IEventArrivedArgs e)
        {
            var device = new PnpDeviceWrapper(e.Instance);
            // Unlike the connect path, the type is not checked here, so the removal of any
            // supported device, of whatever class, raises a disconnect.
            if (device.IsSupported())
            {
                var deviceId = device.DeviceID;
                HandleRndisDisconnection(deviceId);
            }
        }

        private string ExtractSerialNumberFromDeviceId(string deviceId)
        {
            if (deviceId is null) 
            {
                return null;
            }

            var list = deviceId.Split('\\');
            // Returns the last backslash-separated segment, so A\B\C gives C, and an ID with no
            // backslash comes back whole.
            return list[list.Length - 1];
        }

        void HandleRndisConnection(string deviceId)
        {
            Logger.LogInformation("RNDIS device connected: " + deviceId);
            // The serial number is read from the ID returned by NativeCaller.GetParentDeviceId,
            // not from the Rndis device's own ID; a null parent ID gives a null serial number.
            OnConnected(new UsbCameraInfo(deviceId, ExtractSerialNumberFromDeviceId(NativeCaller.GetParentDeviceId(deviceId))));
        }

        void HandleRndisDisconnection(string deviceId)
        {
            Logger.LogInformation("RNDIS device disconnected: " + deviceId);
            OnDisconnected(new UsbCameraInfo(deviceId));
        }

        private void ScanForConnectedDevices()
        {
            Logger.LogInformation("Scanning for connected devices ...");
            var devices = PnpDevicesSearcher.Get();
            foreach (var pnp in devices)
            {
                var device = new PnpDeviceWrapper(pnp);
                if (device.IsSupported() && device.GetDeviceType() == DeviceType.Rndis)
                {
                    HandleRndisConnection(device.DeviceID);
                }
            }
        }
    }
}
