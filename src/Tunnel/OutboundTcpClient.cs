/*
 * Forwards one accepted inbound connection to a remote host. Start launches Run in the background,
 * which connects a new outbound client and copies bytes in both directions. Run publishes
 * Connected, Error and Closed statuses to subscribers. Both clients are disposed when either
 * direction finishes or anything throws.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace TransferAgentService.Tunnel
{
    class OutboundTcpClient : ITcpTunnelEndpoint
    {
        private ITcpClient _inboundClient;
        private readonly String _remoteAddress;
        private readonly UInt16 _remotePort;

        private readonly ILogger _logger;
        private readonly ITcpClient client;

        /// <summary>
        /// Only logs at trace level when the object is finalized.
        /// </summary>
        ~OutboundTcpClient()
        {
            _logger.LogTrace("Cleaning up objects: OutboundTcpClient " + _remoteAddress);
        }

        public OutboundTcpClient(ITcpClient inboundClient, string remoteAddress, UInt16 remotePort, ILogger logger, TcpClientFactory tcpClientFactory = null)
        {
            _inboundClient = inboundClient;
            _logger = logger;
            _remoteAddress = remoteAddress;
            _remotePort = remotePort;

            // Without an injected factory, a regular socket-backed client is created.
            client = (tcpClientFactory ?? new RegularTcpClientFactory()).GetTcpClient();
        }

        /// <summary>
        /// Closes only the outbound client; the connect or copy in Run then ends, and the using
        /// blocks dispose the inbound client too.
        /// </summary>
        public override void Stop()
        {
            _logger.LogInformation("Stopping TcpClient");
            client.Close();
        }

        private Task Run()
        {
            return Task.Run(async () =>
            {
                EndPoint clientEndpoint = _inboundClient.RemoteEndPoint;
                _logger.LogInformation($"Established {clientEndpoint} => {_remoteAddress}");

                try
                {
                    using ( _inboundClient)
                    {
                        using (client)
                        {
                            await client.ConnectAsync(_remoteAddress, _remotePort);
                            ConnectionUpdate(new ConnectionStatus(ConnectionStatusValue.Connected));
                            Stream outboundStream = client.GetStream();
                            Stream inboundStream = _inboundClient.GetStream();

                            // WhenAny completes as soon as one direction ends, e.g. when the
                            // remote side closes; disposing both clients afterwards ends the other
                            // copy.
                            await Task.WhenAny(
                                inboundStream.CopyToAsync(outboundStream),
                                outboundStream.CopyToAsync(inboundStream));
                        }
                    }
                }
                catch (Exception e)
                {
                    ConnectionUpdate(new ConnectionStatus(ConnectionStatusValue.Error));
                    _logger.LogError($"Exception occured {clientEndpoint} => {_remoteAddress}: {e.GetType()} - {e.Message}");
                }
                finally
                {
                    // Runs on every exit, so a failure yields Error followed by Closed.
                    ConnectionUpdate(new ConnectionStatus(ConnectionStatusValue.Closed));
                    _logger.LogInformation($"Closed {clientEndpoint} => {_remoteAddress}");
                    _inboundClient = null;
                }
            });
        }

        public override void Start()
        {
            // The task is not awaited; Run handles its own exceptions.
            _ = Run();
        }

        private void ConnectionUpdate(ConnectionStatus status)
        {
            PublishUpdate(status);
        }
    }
}
