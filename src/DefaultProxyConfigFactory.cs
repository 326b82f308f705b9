/*
 * Builds a fixed proxy configuration: ProxyConfig holds a list of TunnelParams, and
 * DefaultProxyConfigFactory.Get returns a new instance with one hard-coded tunnel that pairs a
 * remote host and port with a local address and port.
 */
using System.Collections.Generic;

namespace TransferAgentService
{
    class TunnelParams
    {
        public string RemoteFqdn { get; set; }
        public string LocalIp { get; set; }
        public ushort RemotePort { get; set; }
        public ushort LocalPort { get; set; }

        public override string ToString()
        {
            // Lists the four fields as name:value pairs separated by spaces.
            return $"RemoteFqdn:{RemoteFqdn} LocalIp:{LocalIp} RemotePort:{RemotePort} LocalPort:{LocalPort}";
        }
    }

    class DefaultProxyConfigFactory
    {
        public static ProxyConfig Get()
        {
            // Each call builds a fresh object, so a caller may change the list without affecting
            // later calls.
            return new ProxyConfig
            {
                Tunnels = new List<TunnelParams>
                {
                    new TunnelParams
                    {
                        RemoteFqdn = "device.transfer.example",
                        LocalIp = "192.168.99.1",
                        RemotePort = 443,
                        LocalPort = 43443
                    }
                }
            };
        }
    }

    class ProxyConfig
    {
        public List<TunnelParams> Tunnels { get; set; }
    }

}
