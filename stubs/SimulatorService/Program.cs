// A plain stand-in of the simulator's service: the device that Base3GAPIClient and
// ServerObjectHttpClient talk to. It is no simulator; it serves their endpoints over plain HTTP on
// 127.0.0.1 from its own state, described by a small settings file.
//
// Start: mono SimulatorService.exe [port, 80 or below; default 80] [settings.json]
using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;

namespace SimulatorService
{
    /// <summary>What describes the device; read from the settings file given at start.</summary>
    public class SimulatorSettings
    {
        public string Name { get; set; } = "Simulator";
        public string Serial { get; set; } = "0000000";
        public string Platform { get; set; } = "Base3G";
        public string SomStatus { get; set; } = "OK";
        public string ImageVersion { get; set; } = "1.0";
        public string SoftwareVersion { get; set; } = "1.0";
        public string BaseboardVersion { get; set; } = "1.0";
        public bool PhysicalVerification { get; set; }
        public bool Internet { get; set; }
        public List<Dictionary<string, string>> WifiNetworks { get; set; } = new List<Dictionary<string, string>>();
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 80;
            SimulatorSettings settings = args.Length > 1
                ? JsonConvert.DeserializeObject<SimulatorSettings>(File.ReadAllText(args[1]))
                : new SimulatorSettings();

            using (var service = new Service(port, settings))
            {
                Console.WriteLine("Listening on " + service.Prefix);
                service.Run();
            }
        }
    }
}
