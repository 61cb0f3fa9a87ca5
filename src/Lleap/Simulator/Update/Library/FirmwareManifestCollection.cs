/*
 * Wraps a list of firmware manifests under one firmware key.
 */
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    public class FirmwareManifestCollection
    {
        public List<FirmwareManifest> firmware { get; set; }
    }
}
