/*
 * Declares a response shape that exposes a single read-only uri string.
 */
namespace TransferAgentService {
    public interface ICameraConfigResponse {
        string uri { get; }

    }
}
