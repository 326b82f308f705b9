/*
 * Declares a query that returns the management objects it finds as a list of wrappers.
 */
using System.Collections.Generic;

namespace TransferAgentService.Windows.Management {
    public interface IManagementObjectSearcher {
        List<IManagementObject> Get();
    }
}
