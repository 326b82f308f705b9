/*
 * Declares an endpoint's client version and API version, both as strings.
 */
namespace TransferAgentService {
    interface IDockProtocolEndpointConfig {
        string clientVersion { get; }
        string apiVersion { get; }

    }
}
