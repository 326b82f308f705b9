/*
 * Lists the device type values and declares a camera monitor that is started and stopped and
 * raises events when a camera connects or disconnects.
 */
using System;

namespace TransferAgentService
{
    public enum DeviceType { 
        Composite = 0,
        Rndis = 1,
        Other = 2
    }


    public interface IUsbCameraMonitor
    {
        void Start();
        void Stop();
        event EventHandler<UsbCameraInfo> DeviceConnected;
        event EventHandler<UsbCameraInfo> DeviceDisconnected;
    }
}
