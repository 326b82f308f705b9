namespace TransferAgentService.Network {
    public class NetworkAdress {
        public NetworkAdress(string ip, string subnetMask="255.255.255.0")
        {
            Ip = ip;
            SubnetMask = subnetMask;
        }

        public string Ip { get; }
        public string SubnetMask { get; }

        public override string ToString() {
            return $"ip: {Ip} mask: {SubnetMask}";
        }
    }
}
