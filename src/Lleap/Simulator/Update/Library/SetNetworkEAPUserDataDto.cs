/*
 * Pairs a network profile name with an XML document for it.
 */
namespace Lleap.Simulator.Update.Library
{
    public class SetNetworkEAPUserDataDto
    {
        public string Profile { get; set; }
        public string Xml { get; set; }
    }
}
