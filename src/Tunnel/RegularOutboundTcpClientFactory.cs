/*
 * Creates OutboundTcpClient endpoints and passes each one the logger that was given to the
 * factory.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace TransferAgentService.Tunnel
{
    [ExcludeFromCodeCoverage]

    class RegularOutboundTcpClientFactory : OutboundTcpClientFactory
    {
        private ILogger logger;
        public RegularOutboundTcpClientFactory(ILogger logger)
        {
            this.logger = logger;
        }

        public override ITcpTunnelEndpoint CreateTcpTunnel(ITcpClient inboundClient, string remoteAddress, ushort remotePort)
        {
            // Each call returns a new endpoint; the last constructor argument is always null here.
            return new OutboundTcpClient(inboundClient, remoteAddress, remotePort, logger, null);
        }

    }
}
