/*
 * Abstracts creating a tunnel endpoint from an inbound client and a remote address and port.
 */
namespace TransferAgentService.Tunnel
{
    abstract class OutboundTcpClientFactory
    {
        public abstract ITcpTunnelEndpoint CreateTcpTunnel(ITcpClient inboundClient, string remoteAddress, ushort remotePort);
    }
}
