/*
 * Carries the name of a network configuration profile.
 */
namespace Lleap.Simulator.Update.Library
{
    public class NetworkConfigurationDto
    {
        public string Profile { get; set; }
    }
}
