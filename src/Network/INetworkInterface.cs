/*
 * Declares static configuration from a list of addresses, and a reset; each reports success as a
 * bool.
 */
using System.Collections.Generic;
using System.Management;

namespace TransferAgentService.Network
{
    public interface INetworkInterface
    {
        bool ConfigureStatic(List<NetworkAdress> adresses);
        bool Reset();
    }
}
