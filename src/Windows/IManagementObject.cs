/*
 * Extends the base wrapper with WMI method calls: fetch a method's input parameters, then invoke
 * the method with them.
 */
namespace TransferAgentService.Windows {
    public interface IManagementObject: IManagementBaseObject {
        IManagementBaseObject GetMethodParameters(string methodName);
        IManagementBaseObject InvokeMethod(string methodName, IManagementBaseObject inParameters);

    }
}
