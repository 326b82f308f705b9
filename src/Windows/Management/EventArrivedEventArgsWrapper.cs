using System.Management;
namespace TransferAgentService.Windows.Management {
    // This class was implemented instead of using the wrapper class since there is some conflicts with setting the EventHandler Public
    // so the virtual function could not be called.
    // this class instead will have all the same functionality but for the purpose of testing.
    class EventArrivedEventArgsWrapper : IEventArrivedArgs {

        private readonly IManagementBaseObject managementObject;

        /// <summary>
        /// Unwraps the event's TargetInstance, so Instance is the modified object rather than the
        /// event envelope.
        /// </summary>
        public EventArrivedEventArgsWrapper(ManagementBaseObject baseObject)
        {
            managementObject = new ManagementBaseObjectWrapper((ManagementBaseObject)baseObject["TargetInstance"]);
        }

        public IManagementBaseObject Instance => managementObject;

    }
}
