/*
 * Holds the progress of the whole installation: its job list, overall status and a count of
 * installer restarts, kept under StationState.SwInstallation.
 */
using System.Collections.Generic;

namespace Zenvibex.MobEl.ChargingStation.Common.BE
{
    public class SwInstallationState
    {
        public List<InstallationDetails> Details { get; set; } = new List<InstallationDetails>();
        public SwInstallationStatusEnum Status { get; set; }
        public int InstallerRestarts { get; set; }
    }
}
