/*
 * Defines the device states, a status record of device name plus state whose ToString gives a
 * one-line description, and the two power mode values, Suspend and Resume.
 */
namespace TransferAgentService.DeviceStatus {
    public enum DeviceState {
        None = 0,
        Inserted = 1,
        Connected = 2,
        NotConfigured =3,
        ConnectionIssue =4
    }


    public class ConnectedDeviceStatus {
        public string Name { get; set; }
        public DeviceState State { get; set; }

        public override string ToString() {
            return $"state: {State} device: {Name}";
        }

        /// <summary>
        /// A property, not a field: each read builds a new instance with state None and an empty
        /// name.
        /// </summary>
        public static ConnectedDeviceStatus Default =>
            new ConnectedDeviceStatus {
                State = DeviceState.None,
                Name = ""
            };
    }
}

namespace TransferAgentService {
    public enum PowerModeValues {
        Suspend = 0,
        Resume = 1
    }
}
