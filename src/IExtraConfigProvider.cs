/*
 * Declares a single boolean query on whether HTTPS is to be used.
 */
namespace TransferAgentService {
    interface IExtraConfigProvider {
        bool useHttps();
    }
}
