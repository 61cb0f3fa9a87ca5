/*
 * Reports one installable module's state: its id, current action and progress percent, last error,
 * version, notes, and its package or firmware manifest. The string constants give known values for
 * action_in_progress, idmodule and action_error. A new instance starts with no action in progress.
 */
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    public class ModuleStatusModel
    {
        public const string Action_None = "";
        public const string Action_Installing = "installing";
        public const string Action_Queued = "queued";
        public const string Action_Transferring = "transferring";

        public const string Module_LLEAP = "LLEAP";
        public const string Module_DotNet = "DotNet Setup";

        public const string Error_UploadFail = "Upload failed";
        public const string Error_UploadVerificationFail = "Upload verification failed";
        public const string Error_UpdateFail = "Update failed";

        public const string Error_NoManifest = "No manifest found";
        public const string Error_SkippedNoBootVersion = "Skipped: No boot version";
        public const string Error_SkippedSameVersion = "Skipped: Same version";
        public const string Error_SkippedBelowMinVersion = "Skipped: Below minimum version";
        public const string Error_SkippedUnableToUpdate = "Skipped: Unable to update";
        public const string Error_SkippedCommunicationProblem = "Skipped: Communication problems";

        /// <summary>
        /// Starting action_in_progress at the empty Action_None string keeps it non-null when JSON
        /// leaves the field out.
        /// </summary>
        public ModuleStatusModel()
        {
            action_in_progress = Action_None;
        }

        public string idmodule { get; set; }
        public string action_in_progress { get; set; }
        public int action_progress_percent { get; set; }
        public string action_error { get; set; }
        public bool action_executed { get; set; }
        public string version { get; set; }
        public Dictionary<string, string> notes { get; set; }
        public InstallationPackageManifest package_manifest { get; set; }
        public FirmwareManifest firmware_manifest { get; set; }
    }
}
