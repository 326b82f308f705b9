/*
 * Defines a tunnel endpoint that can be started and stopped and that publishes ConnectionStatus
 * updates to subscribers, each wrapping one ConnectionStatusValue that cannot be changed after
 * construction.
 */
namespace TransferAgentService.Tunnel
{
    public class ConnectionStatus
    {
        public ConnectionStatus(ConnectionStatusValue status)
        {
            Status = status;
        }

        public ConnectionStatusValue Status { get; private set; }

        public override string ToString()
        {
            return $"ConnectionStatus: {Status}";
        }

    }

    abstract class ITcpTunnelEndpoint : Subscribable<ConnectionStatus>
    {
        public abstract void Start();

        public abstract void Stop();
    }
}
