/*
 * Applies address settings to one Windows adapter through WMI: the configuration object receives
 * EnableDHCP and EnableStatic, and the adapter object receives Disable and Enable. Reset switches
 * to DHCP and then toggles the adapter. ConfigureStatic toggles first, then sets static addresses,
 * with one retry for a single result code. Each call is judged by its ReturnValue: 0 means success
 * and a null result counts as failure.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Threading.Tasks;
using TransferAgentService.Network;
using TransferAgentService.Windows.Management;

namespace TransferAgentService.Windows.Network {
    public class NetworkInterfaceWin : INetworkInterface {
        private readonly ILogger Logger;
        private readonly IManagementObject NetworkConfigObject;
        private readonly IManagementObject NetworkInterfaceObject;

        public NetworkInterfaceWin(ILogger logger, IManagementObject networkConfigObject, IManagementObject networkInterfaceObject) {
            Logger = logger;
            NetworkConfigObject = networkConfigObject;
            NetworkInterfaceObject = networkInterfaceObject;
        }

        public bool Reset() {
            Logger.LogInformation("Resetting interface configuration");

            // Enable DHCP
            var dhcpResult = (uint?)EnableDHCP();
            // Unboxing to uint? needs ReturnValue to be a boxed uint or null; a null result or any
            // nonzero code stops Reset before the adapter is toggled.
            if ((dhcpResult == null) || (dhcpResult != 0)) {
                Logger.LogWarning($"\"EnableDHCP\" method failed: {dhcpResult}");
                return false;
            }

            return ToggleAdapter();
        }

        /// <summary>
        /// Disables and then enables the adapter, stopping at the first failure, so Enable is
        /// skipped when Disable fails.
        /// </summary>
        private bool ToggleAdapter() {
            // Toggle adapter
            var disableResult = (uint?)NetworkInterfaceObject.InvokeMethod("Disable", null)?.GetPropertyValue("ReturnValue");
            if ((disableResult == null) || (disableResult != 0)) {
                Logger.LogWarning($"NetworkAdapter \"Disable\" method failed: {disableResult}");
                return false;
            }
            var enableResult = (uint?)NetworkInterfaceObject.InvokeMethod("Enable", null)?.GetPropertyValue("ReturnValue");
            if ((enableResult == null) || (enableResult != 0)) {
                Logger.LogWarning($"NetworkAdapter \"Enable\" method failed: {enableResult}");
                return false;
            }

            return true;
        }

        public bool ConfigureStatic(List<NetworkAdress> addresses) {
            Logger.LogInformation("Configuring network interface");

            // The toggle result is ignored, so configuration goes on even if disabling or enabling
            // failed.
            ToggleAdapter();

            if (addresses?.Count > 0) {
                var enableStaticParams = NetworkConfigObject.GetMethodParameters("EnableStatic");
                if (enableStaticParams != null) {
                    string[] ipAddresses = new string[addresses.Count];
                    string[] subnetMasks = new string[addresses.Count];
                    for (int i=0; i< addresses.Count; i++) {
                        ipAddresses[i] = addresses[i].Ip;
                        subnetMasks[i] = addresses[i].SubnetMask;
                    }

                    enableStaticParams.SetPropertyValue("IpAddress", ipAddresses);
                    enableStaticParams.SetPropertyValue("SubnetMask", subnetMasks);

                    return EnableStaticIp(enableStaticParams);
                }
                else {
                    Logger.LogWarning("Could not get \"EnableStatic\" method parameters");
                }
            }
            else {
                Logger.LogWarning("Empty Ip configuration list");
            }
            
            // Reached for a null or empty list or for missing parameters; in those cases no
            // EnableStatic call is made.
            return false;
        }

        private bool EnableStaticIp(IManagementBaseObject enableStaticParams, bool isRetry=false) {
            var enableStaticResult = (uint?)EnableStatic(enableStaticParams);

            if (enableStaticResult == 0) {
                Logger.LogInformation($"Network interface successfully configured");
                return true;
            }

            Logger.LogWarning($"\"EnableStatic\" method failed: {enableStaticResult}");
            // This code is only logged as a possible address-in-use case; it gets no retry.
            if (enableStaticResult == 2147947410) {
                Logger.LogWarning($"\"EnableStatic\" fail reason: IP address already in use?");
            }

            // Code 97 gets exactly one retry after a 10-second wait; the isRetry flag stops
            // further recursion, so the second result is final.
            if (enableStaticResult == 97 && !isRetry) {
                Logger.LogInformation($"Re-trying network configuration...");
                // Blocks the calling thread for the whole wait rather than awaiting it.
                Task.WaitAll(Task.Delay(10000));
                return EnableStaticIp(enableStaticParams, true);
            }

            return false;
        }

        private object EnableStatic(IManagementBaseObject enableStaticParams) {
            return NetworkConfigObject.InvokeMethod("EnableStatic", enableStaticParams)?.GetPropertyValue("ReturnValue");
        }

        private object EnableDHCP() {
            return NetworkConfigObject.InvokeMethod("EnableDHCP", null)?.GetPropertyValue("ReturnValue");
        }
    }
}
