/*
 * Gives subclasses a typed publish/subscribe channel: handlers register on a private event, and
 * PublishUpdate calls every registered handler synchronously with the new value.
 */
namespace TransferAgentService
{
    public abstract class Subscribable<T>
    {
        public delegate void UpdateHandler(T newValue);
        private event UpdateHandler updateEvent;

        public virtual void RegisterForUpdates(UpdateHandler handler)
        {
            updateEvent += handler;
        }

        public virtual void UnregisterFromUpdates(UpdateHandler handler)
        {
            updateEvent -= handler;
        }

        protected void PublishUpdate(T value)
        {
            updateEvent?.Invoke(value);
        }
    }
}
