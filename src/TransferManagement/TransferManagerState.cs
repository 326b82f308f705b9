namespace TransferAgentService.TransferManagement
{
    /// <summary>
    /// What the transfer manager publishes: connected (with the active device's serial number and
    /// state) or disconnected.
    /// </summary>
    public abstract class TransferManagerState
    {
    }
}
