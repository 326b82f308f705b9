/*
 * Coordinates camera devices for transfer. TransferManagerImp keeps at most one active device,
 * queues later ones and parks those whose activation failed, publishing Connected (serial number
 * plus device state) or Disconnected whenever that combination changes. AddDevice and RemoveDevice
 * run under one lock and activate devices synchronously, so the lock is held through each
 * activation. TransferDeviceV1, built by TransferDeviceFactoryV1 from the service container, gives
 * the camera's network interface a static address. It then greets the camera over the dock
 * protocol, fetches its remote endpoint, opens a local TCP tunnel to it and confirms readiness.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TransferAgentService.DeviceStatus;
using TransferAgentService.Network;
using TransferAgentService.Tunnel;

[assembly: InternalsVisibleTo("TransferAgentService.Tests")]

namespace TransferAgentService.TransferManagement
{
    public abstract class TransferManager : Subscribable<TransferManagerState>
    {
        public abstract void AddDevice(TransferDevice device);
        public abstract void RemoveDevice(string deviceId);
        public abstract void Cleanup();
    }

    public class TransferManagerStateConnected : TransferManagerState
    {
        public DeviceState State;
        public string SerialNumber;

        public TransferManagerStateConnected(string serialNumber, DeviceState state)
        {
            SerialNumber = serialNumber;
            State = state;
        }

        public override string ToString()
        {
            return $"{SerialNumber} : {State}";
        }

        /// <summary>
        /// Value equality on serial number and device state lets Update skip republishing: two
        /// updates of the same camera with Connected compare equal and the second is dropped. Any
        /// object that is not a TransferManagerStateConnected is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is TransferManagerStateConnected connected &&
                   State == connected.State &&
                   SerialNumber == connected.SerialNumber;
        }

        /// <summary>
        /// Combines the same two fields that Equals compares, keeping hash and equality consistent.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(State, SerialNumber);
        }
    }

    internal class TransferManagerImp : TransferManager
    {
        /// <summary>
        /// Device being activated or active; null means the slot is free. It is set before
        /// ActivateAsync runs, so it stays non-null for the whole activation unless Cleanup clears
        /// it.
        /// </summary>
        private TransferDevice ActiveDevice;
        private DeviceState ActiveDeviceState;
        /// <summary>
        /// RemoveDeviceIfExists, ActivateDevice and ActivateNextWaiting are only called while this
        /// lock is held.
        /// </summary>
        private readonly object DevicesLock = new object();
        /// <summary>
        /// FIFO queue: AddDevice appends, and ActivateNextWaiting takes the first entry.
        /// </summary>
        private List<TransferDevice> WaitingDevices = new List<TransferDevice>();
        /// <summary>
        /// Devices whose ActivateAsync returned false; RemoveDevice moves them back to the end of
        /// WaitingDevices when it frees the slot.
        /// </summary>
        private List<TransferDevice> FailedDevices = new List<TransferDevice>();
        private TransferManagerState LastState = new TransferManagerStateDisconnected();
        private ILogger Logger;

        public TransferManagerImp(ILogger<TransferManager> logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Derives the manager state from ActiveDevice and ActiveDeviceState and publishes only
        /// when it differs from LastState, so repeated device updates with the same value produce
        /// one notification.
        /// </summary>
        private void Update()
        {
            TransferManagerState newState = ActiveDevice is null ?
                new TransferManagerStateDisconnected() :
                new TransferManagerStateConnected(ActiveDevice.Info.SerialNumber, ActiveDeviceState);

            if (!newState.Equals(LastState))
            {
                LastState = newState;
                PublishUpdate(LastState);
            }
        }

        /// <summary>
        /// Callback registered on the active device; every state it publishes becomes
        /// ActiveDeviceState and goes through Update.
        /// </summary>
        private void HandleActiveDeviceState(DeviceState connectedDeviceState)
        {
            ActiveDeviceState = connectedDeviceState;
            Update();
        }

        /// <summary>
        /// Publishes the device as Inserted and subscribes to it before blocking on ActivateAsync.
        /// That order lets states published during activation, such as Connected or
        /// ConnectionIssue, reach Update.
        /// </summary>
        private void ActivateDevice(TransferDevice device)
        {
            Logger.LogInformation("Activating device " + device.Info.SerialNumber);
            ActiveDevice = device;
            ActiveDeviceState = DeviceState.Inserted;
            Update();
            ActiveDevice.RegisterForUpdates(HandleActiveDeviceState);
            if (device.ActivateAsync().Result)
            {
                // Cleanup can set ActiveDevice to null while ActivateAsync runs; the device that
                // then finished activating no longer belongs to the manager and is deactivated.
                if (ActiveDevice is not null)
                {
                    Logger.LogInformation("Activating device " + device.Info.SerialNumber + " - Done");
                }
                else
                {
                    Logger.LogWarning("Device " + device.Info.SerialNumber + " cleaned up while activating? Deactivating... ");
                    DeactivateDevice(device);
                }
            }
            else
            {
                Logger.LogInformation("Failed to activate device " + device.Info.SerialNumber);
                // On failure the device is unsubscribed, parked in FailedDevices and the slot
                // freed. Update is not called, so the last published state stays what the device
                // reported, e.g. its serial number with ConnectionIssue.
                if (ActiveDevice is not null)
                {
                    Logger.LogInformation("Adding to failed list");
                    ActiveDevice.UnregisterFromUpdates(HandleActiveDeviceState);
                    FailedDevices.Add(ActiveDevice);
                    ActiveDevice = null;
                }
                else
                {
                    Logger.LogDebug("Failed due to device " + device.Info.SerialNumber + " cleaned up while activating?");
                }
            }
        }

        /// <summary>
        /// Unsubscribes first so states the device publishes while shutting down do not overwrite
        /// the manager's state.
        /// </summary>
        private void DeactivateDevice(TransferDevice device)
        {
            Logger.LogInformation("Deactivating device " + device.Info.SerialNumber);
            device.UnregisterFromUpdates(HandleActiveDeviceState);
            device.Deactivate();
            Logger.LogInformation("Deactivating device - Done");
        }

        /// <summary>
        /// Requires a non-null ActiveDevice; resets the state to None and publishes Disconnected
        /// through Update.
        /// </summary>
        private void DeactivateActiveDevice()
        {
            DeactivateDevice(ActiveDevice);
            ActiveDevice = null;
            ActiveDeviceState = DeviceState.None;
            Update();
        }

        /// <summary>
        /// Removes every entry with the given DeviceID and reports whether anything was removed. An
        /// active match is deactivated; otherwise matches leave both lists, e.g. one waiting and
        /// one failed copy count 2 and return true.
        /// </summary>
        private bool RemoveDeviceIfExists(string deviceId)
        {
            bool deviceNeedsToBeReactivated = false;
            if (ActiveDevice?.Info.DeviceID.Equals(deviceId) ?? false)
            {
                DeactivateActiveDevice();
                deviceNeedsToBeReactivated = true;
            }
            else
            {
                int removedAmount =
                    WaitingDevices.RemoveAll(x => x.Info.DeviceID.Equals(deviceId)) +
                    FailedDevices.RemoveAll(x => x.Info.DeviceID.Equals(deviceId));
                if (removedAmount > 0)
                {
                    deviceNeedsToBeReactivated = true;
                }
            }

            return deviceNeedsToBeReactivated;
        }

        /// <summary>
        /// A DeviceID that is already known is removed first; if it was active, the slot is free
        /// and the new instance activates at once, otherwise it waits behind the active device.
        /// </summary>
        public override void AddDevice(TransferDevice device)
        {
            lock (DevicesLock)
            {
                Logger.LogInformation($"Registering device for transfer: {device}");
                RemoveDeviceIfExists(device.Info.DeviceID);

                if (ActiveDevice is null)
                {
                    ActivateDevice(device);
                }
                else
                {
                    Logger.LogInformation($"Adding device to waiting list: {device}");
                    WaitingDevices.Add(device);
                }
            }
        }

        public override void RemoveDevice(string deviceId)
        {
            lock (DevicesLock)
            {
                Logger.LogInformation($"Unregistering device for transfer: {deviceId}");

                // A retry round happens only when this call removed something and no device is
                // active. Example: removing active A with waiting [B] and failed [C] gives waiting
                // [B, C] and activates B; an unknown id changes nothing.
                bool reactivate = RemoveDeviceIfExists(deviceId);
                if (ActiveDevice is null && reactivate)
                {
                    WaitingDevices.AddRange(FailedDevices);
                    FailedDevices.Clear();
                    ActivateNextWaiting();
                }
            }
        }

        /// <summary>
        /// Removes the head only after ActivateDevice returns, so success means activation ran to
        /// completion, not that it worked: a failed device is already in FailedDevices when it
        /// leaves the queue.
        /// </summary>
        private void ActivateNextWaiting()
        {
            bool success = false;
            if (WaitingDevices.Count > 0)
            {
                try
                {
                    Logger.LogInformation($"Trying to activate next available device ...");

                    ActivateDevice(WaitingDevices.First());
                    WaitingDevices.RemoveAt(0);
                    success = true;
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Reached with an empty queue or after an InvalidOperationException, which leaves the
            // head queued; the state resets to None and Update publishes Disconnected when no
            // device is active.
            if (!success)
            {
                Logger.LogInformation($"No devices available for activation.");
                ActiveDeviceState = DeviceState.None;
                Update();
            }
        }

        /// <summary>
        /// Frees the slot without taking DevicesLock or calling Update, so an activation in
        /// progress then sees ActiveDevice as null and no Disconnected state is published here.
        /// </summary>
        public override void Cleanup()
        {
            Logger.LogInformation("Cleaning up transfer manager");
            ActiveDevice?.Deactivate();
            ActiveDevice = null;
            WaitingDevices.Clear();
            FailedDevices.Clear();
            Logger.LogInformation("Cleaning up done");
        }
    }

    internal class TransferDeviceFactoryV1 : ITransferDeviceFactory
    {
        private readonly IServiceProvider Sp;

        public TransferDeviceFactoryV1(IServiceProvider sp)
        {
            Sp = sp;
        }

        /// <summary>
        /// The info argument is passed explicitly; ActivatorUtilities resolves the logger,
        /// interface factory, dock protocol and device config from the provider.
        /// </summary>
        public TransferDevice Get(UsbCameraInfo info)
        {
            return ActivatorUtilities.CreateInstance<TransferDeviceV1>(Sp, info);
        }
    }

    internal class TransferDeviceV1 : TransferDevice
    {
        private readonly ILogger Logger;
        private readonly INetworkInterfaceFactory NetworkInterfaceSearcher;
        private readonly IDockProtocol DockProtocol;
        /// <summary>
        /// Holds the one static address from configuration; its first entry is also the local
        /// address the tunnel listens on.
        /// </summary>
        private readonly List<NetworkAdress> IpConfigs = new List<NetworkAdress>();

        private List<ITcpTunnelEndpoint> tunnels = new List<ITcpTunnelEndpoint>();

        public TransferDeviceV1(ILogger<TransferDeviceV1> logger, UsbCameraInfo usbCameraInfo, INetworkInterfaceFactory networkInterfaceSearcher, IDockProtocol dockProtocol, ITransferDeviceConfig transferDeviceConfig)
        {
            Logger = logger;
            Info = usbCameraInfo;
            DockProtocol = dockProtocol;
            NetworkInterfaceSearcher = networkInterfaceSearcher;
            IpConfigs.Add(new NetworkAdress(transferDeviceConfig.LocalIP, transferDeviceConfig.SubnetMask));
        }

        /// <summary>
        /// Returns true only after connection_ready is accepted and Connected is published. The
        /// five-second waits block the calling thread rather than awaiting.
        /// </summary>
        public override async Task<bool> ActivateAsync()
        {
            Logger.LogInformation("Activating device: " + Info.SerialNumber);

            PublishUpdate(DeviceState.Inserted);

            INetworkInterface networkInterface = NetworkInterfaceSearcher.GetNetworkInterface(Info);
            // The interface may not be visible yet, so the lookup is retried once; a second null
            // leads to the ConnectionIssue branch below.
            if (networkInterface == null)
            {
                Logger.LogWarning("Could not get network interface info, retrying ...");
                Task.WaitAll(Task.Delay(5000)); //Allow for slower PC's
                networkInterface = NetworkInterfaceSearcher.GetNetworkInterface(Info); //Retry
            }

            // A missing interface and a failed static configuration both give false.
            bool interfaceConfigured = networkInterface?.ConfigureStatic(IpConfigs) ?? false; //Sync call - do outside try catch
            if (interfaceConfigured)
            {
                Task.WaitAll(Task.Delay(5000)); //Allow for slower PC's

                try
                {
                    IDockProtocolEndpointConfig endpointConfig = await DockProtocol.SendSayHello();
                    Logger.LogInformation($"SayHello response result: {endpointConfig}");
                    IDeviceConfig deviceConfig = await DockProtocol.GetCameraConfig();

                    // Listens on the local IP at port 43443 and forwards to the camera's
                    // configured remote host and port; a bind failure arrives as
                    // TunnelSetupException in the catch below.
                    var tunnel = new TcpTunnel(IpConfigs[0].Ip, 43443, deviceConfig.RemoteFqdn, deviceConfig.RemotePort, Logger);
                    tunnel.Start();
                    tunnel.RegisterForUpdates((connectionStatus) =>
                     {
                         Logger.LogInformation($"Tunnel status: {connectionStatus}");
                     });
                    tunnels.Add(tunnel);

                    bool ready = await DockProtocol.SendConnectionReady();
                    // A refusal is thrown so it takes the same cleanup path as any other handshake
                    // failure.
                    if (!ready) throw new TunnelSetupException("The camera refused connection_ready");
                    PublishUpdate(DeviceState.Connected);
                    Logger.LogInformation($"ConnectionReady response result: {ready}");
                    return true;
                }
                catch (Exception exception)
                {
                    Logger.LogError("Failed to establish tunnel: " + exception.GetType() + " - " + exception.Message);
                    // DeviceConfigException maps to NotConfigured and every other exception to
                    // ConnectionIssue; tunnels are then stopped and the interface, non-null on
                    // this path, is reset.
                    PublishUpdate(exception is DeviceConfigException ? DeviceState.NotConfigured : DeviceState.ConnectionIssue);
                    CeaseConnections();
                    networkInterface.Reset();
                    return false;
                }
            }
            else
            {
                Logger.LogError("Could not configure network interface for camera: " + Info.SerialNumber);
                PublishUpdate(DeviceState.ConnectionIssue);
                return false;
            }
        }

        /// <summary>
        /// Stops the tunnels only; the network interface keeps its static configuration.
        /// </summary>
        public override void Deactivate()
        {
            Logger.LogInformation("Deactivating device: " + Info.SerialNumber);
            CeaseConnections();
        }

        /// <summary>
        /// A second call finds an empty list and stops nothing.
        /// </summary>
        private void CeaseConnections()
        {
            Logger.LogInformation("Tunnels cleanup");
            tunnels.ForEach((t) =>
            {
                t.Stop();
            });
            tunnels.Clear();
            Logger.LogInformation("Tunnels cleanup done");
        }
    }
}
