/*
 * Declares how a transfer device is built from USB camera information.
 */
namespace TransferAgentService.TransferManagement {
    public interface ITransferDeviceFactory {
        TransferDevice Get(UsbCameraInfo info);
    }
}
