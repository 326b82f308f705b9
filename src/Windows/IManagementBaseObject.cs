/*
 * Declares a wrapper over a WMI base object: it exposes the raw object and gets or sets named
 * properties, with an extra getter typed as string.
 */
using System.Management;
namespace TransferAgentService.Windows {
    public interface IManagementBaseObject {
        ManagementBaseObject Object { get; }
        object GetPropertyValue(string propertyName);
        string GetPropertyValueAsString(string propertyName);
        void SetPropertyValue(string propertyName, object propertyValue);
    }
}
