namespace TransferAgentService.TransferManagement.V1
{
    public class TransferDeviceConfigV1 : ITransferDeviceConfig
    {
        public string LocalIP => "192.168.99.1";

        public string DeviceIp => "192.168.99.2";

        public string SubnetMask => "255.255.255.0";
    }
}
