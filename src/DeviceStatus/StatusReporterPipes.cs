using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Threading;
using System.IO.Pipes;
using System.Threading.Tasks;
using System;
using System.IO;

namespace TransferAgentService.DeviceStatus {

    class StatusReporterPipes : IStatusReporter {
        private readonly ILogger<StatusReporterPipes> Logger;
        private ConnectedDeviceStatus LastStatus = ConnectedDeviceStatus.Default;

        public StatusReporterPipes(ILogger<StatusReporterPipes> logger) {
            Logger = logger;
        }

        public void UpdateStatus(ConnectedDeviceStatus status) {
            this.LastStatus = status;
        }

        /// <summary>
        /// Blocks until one client connects, then writes the latest status as one JSON line every
        /// 500 ms until disconnect.
        /// </summary>
        private void ServerThread(CancellationToken cancellationToken) {

            var currentThread = Thread.CurrentThread.ManagedThreadId;

            Logger.LogDebug($"Starting pipe server on thread[{currentThread}].");

            // Allows up to 15 server instances with this pipe name, which bounds how many clients
            // can be served at once.
            var pipeServer = new NamedPipeServerStream("wgTransferAgent_StatusPipe", PipeDirection.Out, 15);

            pipeServer.WaitForConnection();
            Logger.LogDebug($"UI Client connected on thread[{currentThread}].");

            // Starting another listener once this one is connected lets the next client connect
            // while this one is being served.
            Start(cancellationToken);

            try {
                using (StreamWriter writer = new StreamWriter(pipeServer)) {
                    writer.AutoFlush = true;

                    while (pipeServer.IsConnected) {
                        // LastStatus is read without locking; the reference swap in UpdateStatus
                        // means each write sees a whole status object.
                        writer.WriteLine(JsonSerializer.Serialize(LastStatus));
                        Thread.Sleep(500);
                    }

                    Logger.LogDebug($"Ui Client not connected anymore on [{currentThread}].");
                }
            }
            // Catch the IOException that is raised if the pipe is broken or disconnected.
            catch (IOException e) {
                Logger.LogInformation($"Exception on thread[{currentThread}]: {e.Message}");
            }

            pipeServer.Close();
            Logger.LogDebug($"Pipe server closed on thread[{currentThread}].");
        }

        /// <summary>
        /// Each started task serves one client, and starts the next task once its client connects;
        /// cancellation only prevents a task that has not yet begun from running.
        /// </summary>
        public void Start(CancellationToken cancellationToken) {
            // Create different pipeServer instances for each thread's connection.
            Task serverTask = new Task(() => {
                Logger.LogDebug($"Creating new UI status reporting thread");
                ServerThread(cancellationToken);
            }, cancellationToken);
            serverTask.Start();
        }
    }
}
