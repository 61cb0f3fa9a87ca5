/*
 * Summarizes Windows servicing: available and running update summaries, which start as empty
 * objects, plus flags for update, maintenance and license activation runs. License activated
 * defaults to true.
 */
namespace Lleap.Simulator.Update.Library
{
    public class ServicingStatus
    {
        public AvailableWindowsUpdatesSummary windows_updates_available { get; set; } = new AvailableWindowsUpdatesSummary();
        public RunningWindowsUpdatesSummary windows_updates_progress { get; set; } = new RunningWindowsUpdatesSummary();
        public bool windows_update_running { get; set; }

        public bool maintenance_running { get; set; }
        public bool windows_license_activated { get; set; } = true;
        public bool windows_license_activation_running { get; set; }
    }
}
