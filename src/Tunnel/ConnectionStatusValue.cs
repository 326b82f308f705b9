/*
 * Four connection status values, with Idle as the zero default.
 */
namespace TransferAgentService.Tunnel {
    public enum ConnectionStatusValue { 
        Idle=0, 
        Connected=1,
        Error=2,
        Closed=3
    }
}
