/*
 * Finds the Windows network adapter behind a USB camera in two WMI lookups and wraps it as a
 * NetworkInterfaceWin. The camera's DeviceID is matched against PNPDeviceID in
 * Win32_NetworkAdapter, and that adapter's GUID is then matched against settingID in
 * Win32_NetworkAdapterConfiguration. Both objects are kept: the configuration object receives the
 * address calls and the adapter object the enable and disable calls. A failed step logs at debug
 * level and returns null.
 */
using Microsoft.Extensions.Logging;
using TransferAgentService.Network;
using TransferAgentService.Windows.Management;

namespace TransferAgentService.Windows.Network {
    public class NetworkInterfaceFactoryWin : INetworkInterfaceFactory {

        // Search for a network adapter device id that matches the device id of the camera (If this device is a network device)
        private readonly IManagementObjectMatcher NetworkAdapterMatcher;
        private readonly IManagementObjectMatcher NetworkAdapterConfigurationMatcher;

        private readonly ILogger Logger;

        /// <summary>
        /// When a matcher is omitted, the constructor builds one from a searcher over the named WMI
        /// class.
        /// </summary>
        public NetworkInterfaceFactoryWin(ILogger<NetworkInterfaceFactoryWin> logger, IManagementObjectMatcher networkAdapterMatcher = null, IManagementObjectMatcher networkAdapterConfigurationMatcher = null) {
            this.Logger = logger;
            this.NetworkAdapterMatcher = networkAdapterMatcher ?? new ManagementObjectMatcher(new ManagementObjectSearcherWrapper("Win32_NetworkAdapter"));
            this.NetworkAdapterConfigurationMatcher = networkAdapterConfigurationMatcher ?? new ManagementObjectMatcher(new ManagementObjectSearcherWrapper("Win32_NetworkAdapterConfiguration"));
        }

        public INetworkInterface GetNetworkInterface(UsbCameraInfo cameraInfo) {

            Logger.LogInformation($"Get network interface for camera: {cameraInfo.DeviceID}");
            var associatedNetworkAdapterObject = GetCameraNetworkInterface(cameraInfo.DeviceID);

            var guid = associatedNetworkAdapterObject?.GetPropertyValueAsString("GUID"); 

            // The pattern test fails both when no adapter matched and when the GUID is null, so
            // both cases reach the same debug message.
            if (guid is string deviceGuid) {
                // find with same deviceId as the camera device
                var associatedNetworkAdapterConfiguration = this.NetworkAdapterConfigurationMatcher.GetMatchingObject("settingID", deviceGuid);

                if (associatedNetworkAdapterConfiguration != null) {
                    Logger.LogInformation($"Interface found for camera: {cameraInfo.DeviceID}");
                    // Argument order matters: configuration object first, adapter object second.
                    return new NetworkInterfaceWin(Logger, associatedNetworkAdapterConfiguration, associatedNetworkAdapterObject);
                } else {
                    Logger.LogDebug($"Could not find network configuration for: {cameraInfo.DeviceID} {deviceGuid}");
                }
            }
            else {
                Logger.LogDebug($"Could not find network interface id for: {cameraInfo.DeviceID}");
            }

            return null;
        }


        private IManagementObject GetCameraNetworkInterface(string deviceId) {

            return this.NetworkAdapterMatcher.GetMatchingObject("PNPDeviceID", deviceId);
        }
    }
}
