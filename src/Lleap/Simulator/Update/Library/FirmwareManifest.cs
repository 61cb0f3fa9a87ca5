/*
 * Describes one firmware image as JSON: its identifier, name, version, the updater that handles
 * it, its file name and its hash. CreateFromFile and Save read and write that JSON with
 * Newtonsoft.Json, using the lowercase property names as the JSON keys.
 */
using Newtonsoft.Json;
using System.IO;

namespace Lleap.Simulator.Update.Library
{
    public class FirmwareManifest
    {
        /// <summary>
        /// Known values for the updater property; the property itself is a plain string and accepts
        /// other values too.
        /// </summary>
        public const string UPDATER_BASEBOARD = "BaseBoard";
        public const string UPDATER_BASEBOARDFFS = "BaseBoardFFS";
        public const string UPDATER_PIC24 = "PIC24HexParser";
        public const string UPDATER_STM32 = "STM32Gen1HexParser";
        public const string UPDATER_STM32_v2 = "STM32Gen2HexParser";

        public string identifier { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string updater { get; set; }
        public string filename { get; set; }
        public string md5Hash { get; set; }

        public static FirmwareManifest CreateFromFile(string path)
        {
            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<FirmwareManifest>(json);
        }

        public void Save(string path)
        {
            File.WriteAllText(path, Newtonsoft.Json.JsonConvert.SerializeObject(this));
        }
    }
}
