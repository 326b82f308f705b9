/*
 * Declares asynchronous conversion of an HTTP response into an object of type T.
 */
using System.Threading.Tasks;

namespace TransferAgentService {
    interface IResponseToObjectMapper {
        Task<T> GetObjectFromResponse<T>(System.Net.Http.HttpResponseMessage response);
    }
}
