/*
 * Hosted service that ties the other components together. The constructor subscribes to camera
 * connect and disconnect events, transfer manager state updates and service state changes; camera
 * events add or remove devices in the TransferManager, and state updates become status reports.
 * StartAsync starts the status reporter and the monitors, a service state of Inactive stops them
 * and clears the transfer manager, and ExecuteAsync only logs a heartbeat every three seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TransferAgentService.DeviceStatus;
using TransferAgentService.Network;
using TransferAgentService.State;
using TransferAgentService.TransferManagement;

namespace TransferAgentService
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly TransferManager TransferManager;
        private readonly IUsbCameraMonitor UsbCameraMonitor;
        private readonly INetworkInterfaceMonitor networkInterfaceMonitor;
        private readonly string versionName;
        public Worker(
            ILogger<Worker> logger,
            TransferManager transferManager,
            Subscribable<ServiceState> serviceStateHandler,
            ITransferDeviceFactory transferDeviceFactory,
            IStatusReporter statusReporter,
            IUsbCameraMonitor usbCameraMonitor,
            INetworkInterfaceMonitor networkInterfaceMonitor,
            IClientVersionProvider clientVersionProvider
            )
        {
            _logger = logger;
            TransferManager = transferManager;
            UsbCameraMonitor = usbCameraMonitor;
            this.networkInterfaceMonitor = networkInterfaceMonitor;
            versionName = clientVersionProvider.GetVersionName();
            this.TransferDeviceFactory = transferDeviceFactory;
            this.StatusReporter = statusReporter;

            // Subscribing in the constructor means events are handled as soon as the monitors
            // start, including devices reported by the initial scan.
            UsbCameraMonitor.DeviceConnected += CameraConnectedHandler;
            UsbCameraMonitor.DeviceDisconnected += CameraDisconnectedHandler;
            TransferManager.RegisterForUpdates(HandleTransferManagerStateUpdate);
            serviceStateHandler.RegisterForUpdates(OnServiceStateChanged);
        }

        private void OnServiceStateChanged(ServiceState serviceState)
        {
            _logger.LogInformation($"ServiceState changed: {serviceState}");

            // Any state other than Inactive restarts the monitors, so repeated non-inactive
            // updates call Start again without a Stop in between.
            if (serviceState.Value == ServiceStateEnum.Inactive)
            {
                InitiateStop();
                // Clears the reported device with the same blank status that is sent when the
                // transfer manager is not connected.
                StatusReporter.UpdateStatus(new ConnectedDeviceStatus()
                {
                    Name = "",
                    State = DeviceState.None
                });
            }
            else
            {
                InitiateStart();
            }
        }

        private void CameraConnectedHandler(object sender, UsbCameraInfo usbDevice)
        {
            _logger.LogInformation("Camera connected " + usbDevice.DeviceID + " " + usbDevice.SerialNumber + ": establishing tunnels");
            // The factory turns the camera info into a transfer device before it is handed to the
            // TransferManager.
            TransferManager.AddDevice(this.TransferDeviceFactory.Get(usbDevice));
        }

        private void CameraDisconnectedHandler(object sender, UsbCameraInfo e)
        {
            _logger.LogInformation("Camera disconnected " + e.DeviceID + ": tunnels cleanup");
            // Removal is keyed on DeviceID alone, because the disconnect info carries no serial
            // number.
            TransferManager.RemoveDevice(e.DeviceID);
        }

        private void HandleTransferManagerStateUpdate(TransferManagerState state)
        {

            // Only the connected state reports a device, named by its serial number; every other
            // state reports an empty name and DeviceState.None.
            if (state is TransferManagerStateConnected connected)
            {
                StatusReporter.UpdateStatus(new ConnectedDeviceStatus()
                {
                    Name = connected.SerialNumber,
                    State = connected.State
                });
            }
            else
            {
                StatusReporter.UpdateStatus(new ConnectedDeviceStatus()
                {
                    Name = "",
                    State = DeviceState.None
                });
            }
        }

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Starting V300 USB Service, version: " + versionName);
            // Started before InitiateStart so that updates raised by the initial device scan reach
            // a running reporter.
            this.StatusReporter.Start(cancellationToken);
            InitiateStart();
            // The base call launches ExecuteAsync.
            return base.StartAsync(cancellationToken);
        }

        private void InitiateStart()
        {
            networkInterfaceMonitor.Start();
            UsbCameraMonitor.Start();
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            _logger.LogInformation("Stopping V300 USB Service");
            InitiateStop();
            // The hidden form is stopped only on host shutdown, not on an Inactive service state,
            // because it must outlive service-state toggles.
            HiddenForm.Stop();
            _logger.LogInformation("Stop finished");
            return Task.CompletedTask;
        }

        private void InitiateStop()
        {
            // The monitors are stopped before TransferManager.Cleanup, so the camera handlers are
            // detached before devices are cleared.
            UsbCameraMonitor.Stop();
            networkInterfaceMonitor.Stop();
            TransferManager.Cleanup();
        }

        ITransferDeviceFactory TransferDeviceFactory { get; }
        private IStatusReporter StatusReporter { get; }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogInformation($"Service Worker {versionName} running at: {DateTimeOffset.Now}");
                // Passing the token ends the wait early when it is cancelled, by throwing rather
                // than by finishing the loop normally.
                await Task.Delay(3000, stoppingToken);
            }
        }
    }
}
