/*
 * Runs a background loop that serves a named pipe, reads newline-delimited JSON from one client at
 * a time, turns each line into a RequestedServiceState and publishes it to subscribers. The
 * constructor calls Start, which loops on ServerThread. Each call builds a fresh inbound pipe
 * instance, blocks until a client connects, and reads until the client disconnects. It then closes
 * the instance so the next pass can listen again.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TransferAgentService.State
{
    internal class RequestedServiceStatePipeListener : Subscribable<RequestedServiceState>
    {
        private readonly ILogger<RequestedServiceStatePipeListener> logger;

        public RequestedServiceStatePipeListener(ILogger<RequestedServiceStatePipeListener> logger)
        {
            this.logger = logger;

            // Listening begins as soon as the object is constructed, so the owner never has to
            // call Start itself.
            Start();
        }

        private void ServerThread()
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            logger.LogDebug($"Starting request pipe server on thread[{threadId}].");

            // The rule grants read and write to the World SID (Everyone), so processes under other
            // accounts can open the pipe.
            PipeSecurity pipeSecurity = new PipeSecurity();
            PipeAccessRule pipeAccessRule = new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(
              System.Security.Principal.WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow);
            pipeSecurity.AddAccessRule(pipeAccessRule);

            NamedPipeServerStream requestPipeServerStream = NamedPipeServerStreamConstructors.New(
                @"wgTransferAgent_RequestPipe",  // The unique pipe name.
                PipeDirection.In, // Read only
                1,                // Each new client creates a new thread here each thread can have one client at a time
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous | PipeOptions.WriteThrough,
                0, // Default input buffer
                0, // Default output buffer
                pipeSecurity,
                HandleInheritability.None,
                0);

            requestPipeServerStream.WaitForConnection();

            logger.LogDebug($"UI request client connected on thread[{threadId}].");
            try
            {
                using (StreamReader reader = new StreamReader(requestPipeServerStream))
                {
                    string message;
                    // ReadLine returns null once the client closes its end, which ends this loop
                    // and this pipe instance.
                    while ((message = reader.ReadLine()) != null)
                    {
                        logger.LogInformation($"Received message on request thread [{threadId}]: {message}");

                        // A line that fails to deserialize, or whose subscribers throw, is logged
                        // and skipped, so one bad message does not drop the connection.
                        try
                        {
                            RequestedServiceState state = JsonSerializer.Deserialize<RequestedServiceState>(message);
                            PublishUpdate(state);
                        }
                        catch (Exception e)
                        {
                            logger.LogWarning("Failed processing received message: " + message + ", error: " + e.Message);
                        }

                    }
                }
            }
            catch (IOException e)
            {
                // A pipe broken during reading lands here; the stream is still closed below and
                // the loop in Start creates a new instance.
                logger.LogWarning($"Exception on thread[{threadId}]: {e.Message}");
            }

            // Close the server stream
            requestPipeServerStream.Close();
            logger.LogDebug($"Request server closed on thread[{threadId}].");
        }

        public void Start()
        {
            new Task(() =>
            {
                // Each pass serves one client connection before the next pipe instance is created.
                while (true)
                {
                    logger.LogDebug("Creating new requests handling thread");
                    ServerThread();
                }
            }).Start();
        }
    }
}
