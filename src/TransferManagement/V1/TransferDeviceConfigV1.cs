using Microsoft.Extensions.Configuration;

namespace TransferAgentService.TransferManagement.V1
{
    /// <summary>
    /// LocalIP and DeviceIp come from the host's configuration (appsettings, command line,
    /// environment); without a setting they keep the camera's usual addresses.
    /// </summary>
    public class TransferDeviceConfigV1 : ITransferDeviceConfig
    {
        private readonly IConfiguration configuration;

        public TransferDeviceConfigV1(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        /// <summary>
        /// IConfiguration keys are case-insensitive, so "localip" in any source also matches.
        /// </summary>
        public string LocalIP => configuration["LocalIP"] ?? "192.168.99.1";

        public string DeviceIp => configuration["DeviceIp"] ?? "192.168.99.2";

        public string SubnetMask => "255.255.255.0";
    }
}
