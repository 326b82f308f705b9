/*
 * Declares a monitor that is controlled only through Start and Stop.
 */
namespace TransferAgentService.Network {
    public interface INetworkInterfaceMonitor {
        void Start();
        void Stop();
    }
}
