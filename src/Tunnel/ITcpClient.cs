/*
 * Declares a disposable TCP client: async connect by FQDN and port, stream access, the remote
 * endpoint and close.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace TransferAgentService.Tunnel
{
    public interface ITcpClient : IDisposable
    {
        Task ConnectAsync(string fqdn, int port);
        Stream GetStream();
        EndPoint RemoteEndPoint { get; }
        void Close();
    }
}
