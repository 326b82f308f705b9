/*
 * Declares read-only settings: a remote FQDN, a DNS server and an unsigned 16-bit remote port.
 */
namespace TransferAgentService {
    interface IDeviceConfig {
        string RemoteFqdn { get; }
        string DnsServer { get; }
        ushort RemotePort { get; }

    }
}
