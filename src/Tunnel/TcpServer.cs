/*
 * Wraps TcpListener behind ITcpServer and passes each accepted socket through a TcpClientFactory,
 * so callers receive ITcpClient instances. RegularTcpServerFactory wires it to the regular client
 * factory.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TransferAgentService.Tunnel
{
    internal abstract class TcpServerFactory
    {
        public abstract ITcpServer GetTcpServer(string localIp, ushort localPort);
    }

    /// <summary>
    /// Regular Tcp Server factory implementation
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class RegularTcpServerFactory : TcpServerFactory
    {
        public override ITcpServer GetTcpServer(string localIp, ushort localPort)
        {
            return new TcpServer(localIp, localPort, new RegularTcpClientFactory());
        }
    }

    /// <summary>
    /// Serves all comunication towards inbound client.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class TcpServer : ITcpServer
    {
        private readonly System.Net.Sockets.TcpListener _server;
        private readonly TcpClientFactory tcpClientFactory;

        public EndPoint LocalEndpoint { get => _server.LocalEndpoint; }

        public TcpServer(string localIp, ushort localPort, TcpClientFactory tcpClientFactory)
        {
            // A null or empty address listens on every interface; any other string must be an IP
            // literal, or Parse throws FormatException.
            IPAddress localAddress = string.IsNullOrEmpty(localIp) ?
                IPAddress.IPv6Any :
                IPAddress.Parse(localIp);
            _server = new TcpListener(new IPEndPoint(localAddress, localPort));
            // Clearing IPv6Only makes the IPv6 socket dual-mode, so it also accepts IPv4 clients,
            // e.g. IPv6Any takes connections to 127.0.0.1.
            if (localAddress.AddressFamily == AddressFamily.InterNetworkV6)
                _server.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);

            this.tcpClientFactory = tcpClientFactory ?? new RegularTcpClientFactory();
        }

        public async Task<ITcpClient> AcceptTcpClientAsync()
        {
            return tcpClientFactory.GetTcpClient(await _server.AcceptTcpClientAsync());
        }

        public void Start()
        {
            _server.Start();
        }

        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClientAsync fail; TcpTunnel uses that to
        /// end its accept loop.
        /// </summary>
        public void Stop()
        {
            _server.Stop();
        }
    }
}
