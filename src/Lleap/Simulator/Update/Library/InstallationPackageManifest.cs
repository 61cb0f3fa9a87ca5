/*
 * Describes an installation package read from a JSON file: its id, version, hash, optional size,
 * payload format and installer title, patch info, and bundled firmware manifests.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using UnifiedTools_CS;

namespace Lleap.Simulator.Update.Library
{
    public class InstallationPackageManifest
    {
        public string idpackage { get; set; }
        public string version { get; set; }
        public string md5 { get; set; }
        public long? size_bytes { get; set; }

        public string payload_format { get; set; }

        public string payload_installer_title { get; set; }

        public PatchProductInfo patchinfo { get; set; }
        public List<FirmwareManifest> firmware { get; set; }

        /// <summary>
        /// Expected values for payload_format.
        /// </summary>
        public const string PAYLOADFORMAT_NSIS = "nsis";
        public const string PAYLOADFORMAT_MSI = "msi";
        public const string PAYLOADFORMAT_EXE = "exe";

        public static InstallationPackageManifest CreateFromFile(string path)
        {
            string json = File.ReadAllText(path);
            // Ignoring metadata handling means $-prefixed keys such as $type or $id are not read
            // as type or reference metadata.
            return JsonConvert.DeserializeObject<InstallationPackageManifest>(json, new JsonSerializerSettings { MetadataPropertyHandling = MetadataPropertyHandling.Ignore });
        }
    }
}
