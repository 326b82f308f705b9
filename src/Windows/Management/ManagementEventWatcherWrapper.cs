/*
 * Adapts a WMI event watcher. Start attaches the handler and then starts the watcher; Stop
 * reverses both steps. Each arriving event is rewrapped and raised again through EventArrived.
 */
using System;
using System.Management;

namespace TransferAgentService.Windows.Management {
    class ManagementEventWatcherWrapper : IManagementEventWatcher {

        private readonly ManagementEventWatcher Watcher;

        public event EventHandler<IEventArrivedArgs> EventArrived;

        public ManagementEventWatcherWrapper(ManagementEventWatcher watcher) {
            Watcher= watcher;
        }

        /// <summary>
        /// Wraps e.NewEvent, from which the wrapper reads TargetInstance; when nothing subscribes
        /// to EventArrived, the event is dropped.
        /// </summary>
        protected virtual void EventHandler(object sender, EventArrivedEventArgs e) {
            var args = new EventArrivedEventArgsWrapper(e.NewEvent);
            this.EventArrived?.Invoke(this, args);
        }

        public void Start() {
            Watcher.EventArrived += EventHandler;
            Watcher.Start();
        }

        public void Stop() {
            Watcher.Stop();
            Watcher.EventArrived -= EventHandler;
        }

    }
}
