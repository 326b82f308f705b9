/*
 * Disconnected transfer-manager state, whose instances all compare equal by type alone.
 */
namespace TransferAgentService.TransferManagement
{
    public class TransferManagerStateDisconnected : TransferManagerState
    {

        public override bool Equals(object obj)
        {
            // Instances of subclasses also count as equal.
            return obj is TransferManagerStateDisconnected;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
