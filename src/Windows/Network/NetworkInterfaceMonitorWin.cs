/*
 * Watches WMI for modifications to network adapter configurations and logs details of those whose
 * description contains "NDIS". The constructor subscribes the handler once; Start and Stop only
 * start and stop the watcher. For a matching change, the handler logs the DHCP state, IP addresses
 * and subnets, expanding array values one element at a time.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TransferAgentService.Network;
using TransferAgentService.Windows.Management;

namespace TransferAgentService.Windows.Network {
    class NetworkInterfaceMonitorWin : INetworkInterfaceMonitor {

        /// <summary>
        /// WITHIN 2 makes WMI poll every 2 seconds, so a change can be reported up to about two
        /// seconds late.
        /// </summary>
        private const string NETWORK_INTERFACE_CHANGED = "SELECT * FROM __InstanceModificationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_NetworkAdapterConfiguration'";

        private readonly ILogger<NetworkInterfaceMonitorWin> logger;
        private readonly IManagementEventWatcher networkInterfaceWatcher;

        public NetworkInterfaceMonitorWin(ILogger<NetworkInterfaceMonitorWin> logger, IManagementEventWatcher networkInterfaceWatcher = null) {
            this.logger = logger;
            this.networkInterfaceWatcher = networkInterfaceWatcher ?? new ManagementEventWatcherWrapper(new System.Management.ManagementEventWatcher(new System.Management.WqlEventQuery(NETWORK_INTERFACE_CHANGED)));
            // Subscribed in the constructor rather than in Start, so starting again does not add a
            // second handler.
            this.networkInterfaceWatcher.EventArrived += ModificationHandler;
            
        }
   

        public void Start() {
            logger.LogDebug($"Starting monitoring of network interface changes");
            networkInterfaceWatcher.Start();
        }

        public void Stop() {
            logger.LogDebug($"Stopping monitoring of network interface changes");
            this.networkInterfaceWatcher.Stop();
        }

        private void ModificationHandler(object sender, IEventArrivedArgs e) {

            logger.LogDebug($"Modification received, {e}");
            var mObj = e.Instance;

           
            var description = (string)mObj.GetPropertyValue("Description");

            // Contains is ordinal and case-sensitive, so only that exact substring selects a
            // configuration for detailed logging.
            if (description.Contains("NDIS")) {
                logger.LogInformation($"Detected configuration change for: {description}");

                PrintDetailsToLog(mObj);
            }
        }

        private void PrintDetailsToLog(IManagementBaseObject baseObject) {
            List<string> objectProperties = new List<string>();
            objectProperties.Add("DHCPEnabled");
            objectProperties.Add("IPAddress");
            objectProperties.Add("IPSubnet");

            foreach (var item in objectProperties) {
                object value;
                // A property missing from the object throws; the exception is logged and the value
                // treated as null, so the remaining properties are still printed.
                try {
                    value = baseObject.GetPropertyValue(item);
                }
                catch (Exception) {
                    logger.LogDebug($"not found: {item}");
                    value = null;
                }
                if (value != null) {
                    logger.LogDebug(item);

                    // Array values such as address lists are logged one element per line; any
                    // other value is printed once.
                    var valueIsList = value.GetType().IsArray;
                    if (valueIsList) {
                        foreach (var element in (System.Collections.IEnumerable)value) {
                            logger.LogDebug($"{item}: {element}");
                        }
                    }
                    else {
                        logger.LogDebug($"{value}");
                    }
                }
            }

           

        }
    }
}
