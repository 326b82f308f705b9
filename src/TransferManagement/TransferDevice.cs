/*
 * Base for a camera that publishes DeviceState changes; ActivateAsync reports success as a bool
 * and Deactivate tears the device down.
 */
using System.Threading.Tasks;

namespace TransferAgentService.TransferManagement
{
    public abstract class TransferDevice : Subscribable<DeviceStatus.DeviceState>
    {
        public abstract Task<bool> ActivateAsync();
        public abstract void Deactivate();

        public virtual UsbCameraInfo Info { get; protected set; }
    }
}
