/*
 * Declares attaching and detaching a handler for system power mode changes.
 */
using Microsoft.Win32;
namespace TransferAgentService.Windows {
    interface IPowerModeChangedEventProvider {
        void Subscribe(PowerModeChangedEventHandler handler);
        void Unsubscribe(PowerModeChangedEventHandler handler);
    }
}
