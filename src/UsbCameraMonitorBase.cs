/*
 * Base for camera monitors: it owns the DeviceConnected and DeviceDisconnected events, while
 * subclasses implement Start and Stop and raise the events through OnConnected and OnDisconnected,
 * which do nothing when no one has subscribed.
 */
using System;

namespace TransferAgentService
{
    public abstract class UsbCameraMonitorBase : IUsbCameraMonitor
    {
        public event EventHandler<UsbCameraInfo> DeviceConnected;
        public event EventHandler<UsbCameraInfo> DeviceDisconnected;

        public abstract void Start();

        public abstract void Stop();

        protected virtual void OnConnected(UsbCameraInfo e)
        {
            DeviceConnected?.Invoke(this, e);
        }

        protected virtual void OnDisconnected(UsbCameraInfo e)
        {
            DeviceDisconnected?.Invoke(this, e);
        }
    }
}
