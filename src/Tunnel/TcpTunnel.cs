/*
 * Runs a local TCP listener and, for each accepted client, starts an outbound forwarder to a fixed
 * remote host and port, merging the forwarders' statuses into one published status. Start binds
 * the listener synchronously, then accepts in a background loop. Stop cancels a token whose
 * callback stops the listener, ending the loop, and closes every inbound client accepted so far.
 * Status changes from the loop and from all forwarders pass through PostStatusUpdate, which
 * suppresses repeats.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace TransferAgentService.Tunnel
{
    internal class TcpTunnel : ITcpTunnelEndpoint
    {
        public readonly ILogger _logger;
        private ITcpServer server;
        private String localAddress;
        private String remoteAddress;
        private UInt16 localPort;
        private UInt16 remotePort;
        private readonly OutboundTcpClientFactory outboundTcpClientFactory;
        private readonly TcpServerFactory tcpServerFactory;
        
        /// <summary>
        /// Guarded by SyncLock because the accept loop adds to it while Stop iterates over it.
        /// </summary>
        private List<ITcpClient> inboundClients = new List<ITcpClient>();
        /// <summary>
        /// Starts as Idle, so the Idle posted when the accept loop begins is not published.
        /// </summary>
        private ConnectionStatus lastStatus = new ConnectionStatus(ConnectionStatusValue.Idle);
        private readonly object SyncLock = new object();
        /// <summary>
        /// Created once per instance; after Stop cancels it, any later Register call runs its
        /// callback immediately.
        /// </summary>
        private CancellationTokenSource cancellation = new CancellationTokenSource();

        public TcpTunnel(String localAddress, UInt16 localPort, String remoteAddress, UInt16 remotePort, ILogger logger, OutboundTcpClientFactory outboundTcpClientFactory = null, TcpServerFactory tcpServerFactory = null)
        {
            _logger = logger;
            this.localAddress = localAddress;
            this.remoteAddress = remoteAddress;
            this.localPort = localPort;
            this.remotePort = remotePort;
            this.outboundTcpClientFactory = outboundTcpClientFactory ?? new RegularOutboundTcpClientFactory(_logger);
            this.tcpServerFactory = tcpServerFactory ?? new RegularTcpServerFactory();
        }

        ~TcpTunnel()
        {
            _logger.LogTrace($"Cleaning up objects: TcpProxy {server}");
        }

        /// <summary>
        /// Must follow Start, since it reads server.LocalEndpoint. Cancelling runs the registered
        /// callback, which stops the listener and breaks a pending accept.
        /// </summary>
        public override void Stop()
        {
            _logger.LogInformation($"Stopping TCP proxy {server.LocalEndpoint}");
            cancellation.Cancel();

            lock (SyncLock)
            {
                inboundClients.ForEach(c => c.Close());
            }      
            _logger.LogDebug($"All clients stopped {server.LocalEndpoint}");
        }

        public override void Start()
        {
            // Listener failures such as a port already in use are rethrown as
            // TunnelSetupException, which TransferDeviceV1 handles with its other setup errors.
            server = tcpServerFactory.GetTcpServer(localAddress, localPort);

            try
            {
                server.Start();

            }
            catch (Exception e)
            {
                throw new TunnelSetupException(e.Message);
            }

            _ = Task.Run(async () =>
            {
                _logger.LogInformation($"TCP proxy started {localPort} -> {remoteAddress}|{remotePort}");
                PostStatusUpdate(new ConnectionStatus(ConnectionStatusValue.Idle));

                while (true)
                {
                    // The registration is renewed each iteration and disposed at its end, so
                    // cancellation always reaches the current accept.
                    CancellationToken token = cancellation.Token;
                    using (token.Register(() => { server.Stop(); }))
                    {
                        try
                        {
                            ITcpClient inboundClient = await server.AcceptTcpClientAsync();
                            // The forwarder is subscribed before Start so its first status is not
                            // lost.
                            ITcpTunnelEndpoint tunnel = outboundTcpClientFactory.CreateTcpTunnel(inboundClient, remoteAddress, remotePort);
                            
                            tunnel.RegisterForUpdates(OnTunnelConnectionUpdated);
                            tunnel.Start();

                            lock (SyncLock)
                            {
                                inboundClients.Add(inboundClient);
                            }
                        }
                        catch (SocketException e)
                        {
                            // OperationAborted is taken as the listener closing: it is logged
                            // without a status change and the loop continues, and the next accept
                            // on the stopped listener throws InvalidOperationException.
                            if (e.SocketErrorCode == SocketError.OperationAborted)
                            {
                                _logger.LogInformation($"Server socket closed {server.LocalEndpoint} - device disconnected? {e.Message}");
                            }
                            else
                            {
                                _logger.LogError($"Exception occured {e.Message} {e.GetType()}");
                                PostStatusUpdate(new ConnectionStatus(ConnectionStatusValue.Error));
                            }
                        }
                        catch (InvalidOperationException e)
                        {
                            // Both branches leave the loop: after cancellation Closed is posted,
                            // otherwise Error.
                            if (cancellation.Token.IsCancellationRequested)
                            {
                                _logger.LogInformation($"Server cancel requested: {server.LocalEndpoint}");
                                PostStatusUpdate(new ConnectionStatus(ConnectionStatusValue.Closed));
                                break;
                            }
                            else
                            {
                                _logger.LogError($"Exception occured {e.Message} {e.GetType()}");
                                PostStatusUpdate(new ConnectionStatus(ConnectionStatusValue.Error));
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            // Any other exception posts Error, but the loop keeps accepting.
                            _logger.LogError($"Exception occured {e.Message} {e.GetType()}");
                            PostStatusUpdate(new ConnectionStatus(ConnectionStatusValue.Error));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Publishes only when the status value changes but always records the new one. Example:
        /// two forwarders each reporting Connected produce one publication, and a later Closed from
        /// either is published.
        /// </summary>
        private void PostStatusUpdate(ConnectionStatus newStatus)
        {
            if (newStatus.Status != lastStatus.Status)
            {
                PublishUpdate(newStatus);
            }
            lastStatus = newStatus;
        }

        /// <summary>
        /// Each forwarder status is logged and merged, so the tunnel's status is whatever any
        /// connection reported last.
        /// </summary>
        private void OnTunnelConnectionUpdated(ConnectionStatus connectionStatus)
        {                     
            _logger.LogInformation(connectionStatus.ToString());
            PostStatusUpdate(connectionStatus);
        }
    }

    /// <summary>
    /// Thrown when the listener cannot start, and by TransferDeviceV1 when the camera refuses
    /// connection_ready.
    /// </summary>
    public class TunnelSetupException : Exception
    {
        public TunnelSetupException(string message) : base(message)
        {
        }
    }
}
