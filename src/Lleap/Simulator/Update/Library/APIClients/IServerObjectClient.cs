/*
 * Declares the operations a caller can request from the simulator's server object: version and
 * status queries, network and Wi-Fi configuration, custom settings, disk-space percentages, script
 * runs, sounds, and commit and reboot control. Most members return tasks to await. The final group
 * is synchronous.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Lleap.Simulator.Update.Library.APIClients
{
    public interface IServerObjectClient
    {
        Task<string> GetPlatform();
        Task<bool> SetNetworkConfiguration(string profile);
        Task<bool> SetNetworkEAPUserData(string profile, string xml);
        Task<List<Dictionary<string, string>>> GetAvailableWifiNetworks();
        Task<string> GetNetworkConfiguration();
        Task<string> GetWin10SOMStatus();
        Task<string> GetSOMImageVersion();
        Task<string> GetSimSWInstallationVersion();
        Task<bool> CheckPhysicalVerification();
        Task<bool> SetRemoteAccess(string pass);
        Task<bool> PlaySound(string path);
        Task<RunScriptResponseDto> RunScript(string script, int timeout);
        Task<Dictionary<string, string>> GetSimulatorCustomSettings();
        Task<bool> IsDiskFilterOn();
        Task<bool> SetSimulatorCustomSettings(Dictionary<string, string> map);
        Task CommitAndReboot();
        /// <summary>
        /// The percentages are nullable, so an implementation can report "no value" as null rather
        /// than as a number.
        /// </summary>
        Task<int?> GetAvailableDiskSpaceSystemDrivePercentage();
        Task<int?> GetAvailableDiskSpaceConfigDrivePercentage();
        Task<int?> GetAvailableDiskSpaceDataDrivePercentage();
        /// <summary>
        /// From here on the members return no task, and only IsEWFActive returns a value.
        /// </summary>
        void ConnectToWifiProfile(string profile);
        void AbortOperations();
        void KillServerApp();
        void SetRebootCommitFlag();
        bool IsEWFActive();
        void EWFCommit();
        void PlayDings(int count);
        void RebootBaseBoard();
        void RebootSOM();
        void Disconnect();
    }
}
