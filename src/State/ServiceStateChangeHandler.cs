/*
 * Derives the service's Active or Inactive state from power mode events and requested-state
 * events, and republishes it to its own subscribers. The constructor registers with both sources.
 * Suspend publishes Inactive at once. Resume publishes Active only after a 10-second wait, and
 * only if no later power event arrived and the last requested state is Active. A requested state
 * is forwarded only when it differs from the stored one.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using TransferAgentService.Windows;

namespace TransferAgentService.State {
    [SuppressMessage("Style", "IDE0053:Use expression body for lambda expression", Justification = "more readable")]
    internal class ServiceStateChangeHandler : Subscribable<ServiceState> {

        private readonly ILogger<ServiceStateChangeHandler> _logger;
        private readonly Subscribable<PowerMode> powerModeHandler;
        private readonly Subscribable<RequestedServiceState> requestedStateHandler;
        private readonly IAsyncDelayer asyncDelayer;
        /// <summary>
        /// Starts as Active, so an initial request for Active is dropped, and a resume can publish
        /// Active before any request has arrived.
        /// </summary>
        private ServiceStateEnum requestedServiceState = ServiceStateEnum.Active;
        private int powerModeChanges;

        public ServiceStateChangeHandler(ILogger<ServiceStateChangeHandler> logger, Subscribable<PowerMode> powerModeHandler, Subscribable<RequestedServiceState> requestedStateHandler, IAsyncDelayer asyncDelayer) {
            _logger = logger;
            this.powerModeHandler = powerModeHandler;
            this.requestedStateHandler = requestedStateHandler;
            this.asyncDelayer = asyncDelayer;
            this.powerModeHandler.RegisterForUpdates(OnPowerModeChangedAsync);
            this.requestedStateHandler.RegisterForUpdates(OnRequestedServiceStateChanged);
        }

        void OnRequestedServiceStateChanged(RequestedServiceState newState) {
            if (requestedServiceState != newState.Value) {
                requestedServiceState = newState.Value;
                PublishUpdate(newState);
            }
        }

        async void OnPowerModeChangedAsync(PowerMode powerMode) {
            _logger.LogInformation($"PowerMode changed: {powerMode}");
            int powerModeChange = ++powerModeChanges;

            if (powerMode.Mode == PowerModeValues.Suspend)
                PauseService();
            else {
                // Waits 10 seconds after resume before reactivating; a power change arriving during
                // this wait cancels this reactivation.
                await this.asyncDelayer.Delay(10000);
                // Example: a suspend sets the counter to 1 and a resume sets it to 2; if a suspend
                // arrives during the wait the counter becomes 3, so the resume holding 2 publishes
                // nothing.
                if (powerModeChange == powerModeChanges)
                    ResumeService(true);
            }
        }

        private void PauseService() => PublishUpdate(new ServiceState(ServiceStateEnum.Inactive));

        void ResumeService(bool verifyRequestedStateIsActive = false) {
            // With verification off, Active is always published; with it on, Active is published
            // only when the last requested state is Active.
            if (!verifyRequestedStateIsActive || (verifyRequestedStateIsActive && requestedServiceState == ServiceStateEnum.Active))
                PublishUpdate(new ServiceState(ServiceStateEnum.Active));
        }
    }
}
