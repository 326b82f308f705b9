/*
 * Passes adding and removing a handler straight through to the static
 * SystemEvents.PowerModeChanged event, so a handler stays attached for the whole process until it
 * is unsubscribed.
 */
using Microsoft.Win32;

namespace TransferAgentService.Windows {
    public class DefaultPowerModeChangedEventProvider : IPowerModeChangedEventProvider {
        public void Subscribe(PowerModeChangedEventHandler handler) {
            SystemEvents.PowerModeChanged += handler;
        }

        public void Unsubscribe(PowerModeChangedEventHandler handler) {
            SystemEvents.PowerModeChanged -= handler;
        }
    }
}
