/*
 * Declares a watcher that can be started and stopped and raises EventArrived with wrapped
 * arguments.
 */
using System;
namespace TransferAgentService.Windows.Management {
    public interface IManagementEventWatcher {
        event EventHandler<IEventArrivedArgs> EventArrived;
        void Start();
        void Stop();
    }
}
