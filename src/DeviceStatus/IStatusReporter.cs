/*
 * Contract for taking the latest device status and for starting reporting under a cancellation
 * token.
 */
using System.Threading;

namespace TransferAgentService.DeviceStatus {
    public interface IStatusReporter {
        void UpdateStatus(ConnectedDeviceStatus status);
        void Start(CancellationToken cancellationToken);
    }
}
