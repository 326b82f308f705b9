/*
 * Maps the device's XML configuration onto IDeviceConfig and falls back to defaults when the
 * NetworkConfiguration element is absent.
 */
using System.Xml.Serialization;

namespace TransferAgentService.Xml
{
    [XmlRoot("SystemConfig")] // Important: the root element name is "SystemConfig"
    public class DeviceConfigXml : IDeviceConfig
    {
        [XmlElement("NetworkConfiguration")]
        public BackendConfiguration BackendConfigurationProperty;

        public string RemoteFqdn => BackendConfigurationProperty?.RemoteFqdn ?? "";

        /// <summary>
        /// The 443 fallback applies only when NetworkConfiguration is missing; if that element is
        /// present without BackendServerPort, the field keeps its default of 0.
        /// </summary>
        public ushort RemotePort => BackendConfigurationProperty?.RemotePort ?? 443;
        public string DnsServer => BackendConfigurationProperty?.DnsServer ?? "";
    }

    public class BackendConfiguration
    {
        [XmlElement("BackendServerDomainName", IsNullable = false)]
        public string RemoteFqdn;

        [XmlElement("BackendServerPort")]
        public ushort RemotePort;

        [XmlElement("DnsServer1", IsNullable = false)]
        public string DnsServer;
    }
}
