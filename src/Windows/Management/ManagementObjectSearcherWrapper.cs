/*
 * Runs a WMI select query and returns each found object wrapped in a ManagementObjectWrapper. The
 * searcher is either passed in ready-made or built from a class name as a SelectQuery, and every
 * call to Get runs the query again.
 */
using System.Collections.Generic;
using System.Management;

namespace TransferAgentService.Windows.Management {
    class ManagementObjectSearcherWrapper : IManagementObjectSearcher {

        private readonly ManagementObjectSearcher Searcher;

        public ManagementObjectSearcherWrapper(ManagementObjectSearcher searcher) {

            this.Searcher = searcher;
        }

        public ManagementObjectSearcherWrapper(string objectName) {
            this.Searcher = new ManagementObjectSearcher(new SelectQuery(objectName));
        }

        public List<IManagementObject> Get() {
            // The found collection is disposed when the method ends, so results are gathered into
            // a new list, which is empty when nothing is found.
            using var foundObjects = this.Searcher.Get();

            var wrappedObjects = new List<IManagementObject>();

            foreach (ManagementObject mo in foundObjects) {
                wrappedObjects.Add(new ManagementObjectWrapper(mo));
            }
            return wrappedObjects;
        }

    }
}
