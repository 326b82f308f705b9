/*
 * Declares the local IP, the device IP and the subnet mask for a transfer device.
 */
namespace TransferAgentService.TransferManagement {
    public interface ITransferDeviceConfig {
        string LocalIP { get; }
        string DeviceIp { get; }
        string SubnetMask { get; }

    }
}
