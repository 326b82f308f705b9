/*
 * Declares a TCP listener that starts, stops, exposes its local endpoint and accepts clients
 * asynchronously.
 */
using System.Net;
using System.Threading.Tasks;

namespace TransferAgentService.Tunnel {

    interface ITcpServer {
        Task<ITcpClient> AcceptTcpClientAsync();
        void Start();
        void Stop();
        EndPoint LocalEndpoint { get; }
    }
}
