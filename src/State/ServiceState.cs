/*
 * Wraps a single ServiceStateEnum value fixed at construction; RequestedServiceState is the
 * subtype that the pipe listener deserializes and publishes for requested changes.
 */
using Microsoft.Extensions.Logging;
using System.IO.Pipes;

namespace TransferAgentService.State
{
    public class ServiceState
    {
        public ServiceStateEnum Value { get; private set; }

        public ServiceState(ServiceStateEnum value)
        {
            Value = value;
        }
    }

    public class RequestedServiceState : ServiceState
    {
        public RequestedServiceState(ServiceStateEnum value) : base(value)
        {
        }
    }
}
