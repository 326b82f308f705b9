/*
 * Declares a provider that returns a version name as a string.
 */
namespace TransferAgentService {
    public interface IClientVersionProvider {
       string GetVersionName();
    }
}
