/*
 * Declares finding one management object whose named property equals a given value.
 */
namespace TransferAgentService.Windows.Network {
    public interface IManagementObjectMatcher {
        IManagementObject GetMatchingObject(string paramName, string paramValue);
    }
}
