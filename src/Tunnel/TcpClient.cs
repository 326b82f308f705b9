/*
 * Wraps System.Net.Sockets.TcpClient behind ITcpClient so connection code can receive other
 * implementations through TcpClientFactory. The parameterless overload creates an unconnected
 * client for outbound use, and the other wraps a socket returned by a listener.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TransferAgentService.Tunnel
{
    /// <summary>
    /// Handles all comunication towards remote device.
    /// </summary>
    internal abstract class TcpClientFactory
    {
        public abstract ITcpClient GetTcpClient();
        public abstract ITcpClient GetTcpClient(System.Net.Sockets.TcpClient client);
    }

    /// <summary>
    /// Factory for creating regular TCP Client
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class RegularTcpClientFactory : TcpClientFactory
    {
        public override ITcpClient GetTcpClient()
        {
            return new TcpClient();
        }

        public override ITcpClient GetTcpClient(System.Net.Sockets.TcpClient client)
        {
            return new TcpClient(client);
        }
    }

    [ExcludeFromCodeCoverage]
    internal class TcpClient : ITcpClient
    {
        private readonly System.Net.Sockets.TcpClient _client;

        public EndPoint RemoteEndPoint { get => _client.Client.RemoteEndPoint; }

        public Stream GetStream()
        {
            return _client.GetStream();
        }

        public TcpClient()
        {
            // NoDelay turns off Nagle's algorithm so small writes go out immediately; both
            // constructors set it.
            _client = new System.Net.Sockets.TcpClient() { NoDelay = true };
        }

        public TcpClient(System.Net.Sockets.TcpClient client)
        {
            _client = client;
            _client.NoDelay = true;
        }

        public Task ConnectAsync(string fqdn, int port)
        {
            return _client.ConnectAsync(fqdn, port);
        }

        /// <summary>
        /// Dispose and Close both release the underlying client and its stream.
        /// </summary>
        public void Dispose()
        {
            _client.Dispose();
        }

        public void Close()
        {
            _client.Close();
        }
    }
}
