/*
 * Declares a lookup that returns an IDeviceConfig for a given source string.
 */
namespace TransferAgentService {
    interface IDeviceConfigProvider {
        IDeviceConfig Get(string source);
    }
}
