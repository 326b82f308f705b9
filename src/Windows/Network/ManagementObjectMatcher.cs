/*
 * Returns the first object from the searcher whose named property, read as a string, equals the
 * given value; it returns null when no object matches or the list is empty.
 */
using TransferAgentService.Windows.Management;

namespace TransferAgentService.Windows.Network {
    public class ManagementObjectMatcher : IManagementObjectMatcher {

        private readonly IManagementObjectSearcher Searcher;

        public ManagementObjectMatcher(IManagementObjectSearcher searcher) {
            this.Searcher = searcher;
        }
     
        public IManagementObject GetMatchingObject(string paramName, string paramValue) {
            // Each call gets a fresh list from the searcher, so repeated calls can give different
            // results.
            var objects = Searcher.Get();

            // find with same deviceId as the camera device
            foreach (var foundObject in objects) {
                var deviceId = foundObject.GetPropertyValueAsString(paramName);
                // String equality is ordinal and case-sensitive; a null property matches only a
                // null value.
                if (deviceId == paramValue)
                    return foundObject;
            }

            return null;
        }
    }
}
