/*
 * Event data for a USB camera event: a device ID and, when the two-argument constructor is used, a
 * serial number; the single-argument form leaves SerialNumber null.
 */
using System;

namespace TransferAgentService
{
    public class UsbCameraInfo : EventArgs
    {
        public UsbCameraInfo(string deviceId, string serialNumber)
        {
            DeviceID = deviceId;
            SerialNumber = serialNumber;
        }

        public UsbCameraInfo(string deviceId)
        {
            DeviceID = deviceId;
        }

        public string DeviceID { get; }
        public string SerialNumber { get; }
    }
}
