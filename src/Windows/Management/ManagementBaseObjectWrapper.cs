/*
 * Thin adapter that passes property reads and writes through to a System.Management base object,
 * so callers depend only on IManagementBaseObject.
 */
using System.Management;

namespace TransferAgentService.Windows.Management {
    class ManagementBaseObjectWrapper : IManagementBaseObject {
        private readonly ManagementBaseObject Mo;

        public ManagementBaseObjectWrapper(ManagementBaseObject mo) {
            this.Mo = mo;
        }

        public ManagementBaseObject Object => Mo;

        public object GetPropertyValue(string propertyName) {
            return Mo.GetPropertyValue(propertyName);
        }

        public string GetPropertyValueAsString(string propertyName) {
            // The direct cast throws InvalidCastException when the property holds a value that is
            // not a string; a null value comes back as null.
            return (string)Mo.GetPropertyValue(propertyName);
        }

        public void SetPropertyValue(string propertyName, object propertyValue) {
            Mo.SetPropertyValue(propertyName, propertyValue);
        }
    }
}
