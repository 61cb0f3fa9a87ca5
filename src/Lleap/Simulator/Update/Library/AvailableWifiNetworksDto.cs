/*
 * Holds available Wi-Fi networks as string dictionaries, starting with an empty list.
 */
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    public class AvailableWifiNetworksDto
    {
        public List<Dictionary<string, string>> Networks { get; set; } = new List<Dictionary<string, string>>();
    }
}
