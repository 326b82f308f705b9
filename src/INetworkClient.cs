/*
 * Declares sending an HTTP request, with a logDetails flag that defaults to true.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace TransferAgentService {
    public interface INetworkClient {
        Task<HttpResponseMessage> Send(HttpRequestMessage request, bool logDetails = true);
    }
}
