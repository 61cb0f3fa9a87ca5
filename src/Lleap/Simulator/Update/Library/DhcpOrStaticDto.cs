/*
 * Describes network addressing: a DHCP flag plus static address, subnet mask, gateway and two DNS
 * servers.
 */
namespace Lleap.Simulator.Update.Library
{
    public class DhcpOrStaticDto
    {
        public bool Dhcp { get; set; }
        public string IpAddress { get; set; }
        public string SubnetMask { get; set; }
        public string Gateway { get; set; }
        public string Dns1 { get; set; }
        public string Dns2 { get; set; }
    }
}
