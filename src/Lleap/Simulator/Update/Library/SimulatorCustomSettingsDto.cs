/*
 * Wraps the custom-settings dictionary under Map for request and response bodies.
 */
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    public class SimulatorCustomSettingsDto
    {
        public Dictionary<string, string> Map { get; set; }
    }
}
