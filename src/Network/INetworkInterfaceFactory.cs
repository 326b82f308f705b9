/*
 * Declares how a network interface is obtained for a given USB camera.
 */
namespace TransferAgentService.Network
{
    public interface INetworkInterfaceFactory
    {
        INetworkInterface GetNetworkInterface(UsbCameraInfo cameraInfo);

    }
}
