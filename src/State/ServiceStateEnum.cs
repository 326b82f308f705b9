/*
 * Two service states; Inactive comes first, so it is the zero default.
 */
namespace TransferAgentService.State {
    public enum ServiceStateEnum { 
        Inactive,
        Active
    }
}
