/*
 * Adapts a WMI management object. Property access passes straight through. Method calls go through
 * GetMethodParameters and InvokeMethod, and their results are wrapped as base objects, so callers
 * read values such as ReturnValue from the wrapper.
 */
using System.Management;

namespace TransferAgentService.Windows.Management {
    class ManagementObjectWrapper : IManagementObject {
        private readonly ManagementObject Mo;

        public ManagementObjectWrapper(ManagementObject mo) {
            this.Mo=mo;
        }

        public ManagementBaseObject Object => Mo;

        public IManagementBaseObject GetMethodParameters(string methodName) {
            return new ManagementBaseObjectWrapper(Mo.GetMethodParameters(methodName));
        }

        public object GetPropertyValue(string propertyName) {
            return Mo.GetPropertyValue(propertyName);
        }

        public string GetPropertyValueAsString(string propertyName) {
            return (string)Mo.GetPropertyValue(propertyName);
        }

        public IManagementBaseObject InvokeMethod(string methodName, IManagementBaseObject inParameters) {
            // A null parameter wrapper becomes a null argument; this is the form used for methods
            // with no input, such as Disable and Enable in NetworkInterfaceWin.
            var parameters = inParameters != null ? inParameters.Object : null;
            return new ManagementBaseObjectWrapper(Mo.InvokeMethod(methodName, parameters, null));
        }

        public void SetPropertyValue(string propertyName, object propertyValue) {
           Mo.SetPropertyValue(propertyName, propertyValue);
        }
    }
}
