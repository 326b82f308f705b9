/*
 * Declares event arguments that expose a wrapped management object as Instance.
 */
namespace TransferAgentService.Windows.Management {
    public interface IEventArrivedArgs {
        IManagementBaseObject Instance { get; }
    }
}
