/*
 * Declares async camera-config, hello and connection-ready exchanges, plus a constant API version
 * string "1.0".
 */
using System.Threading.Tasks;

namespace TransferAgentService {
    interface IDockProtocol {
        public const string ApiVersion = "1.0";
        Task<IDeviceConfig> GetCameraConfig();
        Task<IDockProtocolEndpointConfig> SendSayHello();
        Task<bool> SendConnectionReady();
    }
}
