/*
 * Carries the name of a Wi-Fi profile to connect to.
 */
namespace Lleap.Simulator.Update.Library
{
    public class ConnectToWifiProfileDto
    {
        public string Profile { get; set; }
    }
}
