/*
 * Models an update installation schedule: servicing flags and an error, start and end times, a
 * reboot flag, and lists of scheduled and executed steps. Each step names a module and holds an
 * error and a forced flag.
 */
using System;
using System.Collections.Generic;

namespace Lleap.Simulator.Update.Library
{
    public class InstallationScheduleModel
    {
        public ServicingSetup servicing { get; set; } = new ServicingSetup();
        public DateTime start { get; set; }
        public DateTime end { get; set; }
        public bool forceReboot { get; set; }
        public List<SimulatorInstallationStep> scheduled { get; set; }
        public List<SimulatorInstallationStep> executed { get; set; }

        /// <summary>
        /// Both lists, and servicing through its initializer, start as empty instances. A freshly
        /// built schedule can therefore be appended to without null checks, unless a deserializer
        /// or caller later assigns null.
        /// </summary>
        public InstallationScheduleModel()
        {
            executed = new List<SimulatorInstallationStep>();
            scheduled = new List<SimulatorInstallationStep>();
        }
    }

    public class ServicingSetup
    {
        public bool windowsLicenseActivation { get; set; }
        public bool winupdates { get; set; }
        public string error { get; set; }
    }

    public class SimulatorInstallationStep
    {
        public string idmodule { get; set; }
        public string error { get; set; }
        public bool forced { get; set; }

        public SimulatorInstallationStep()
        {
            forced = false;
        }
    }
}
