/*
 * Persists, through XmlFile, the software installation's progress and whether the new version
 * named by NewVersion was downloaded. Changes reach the file only when WriteToFile is called.
 */
using Zenvibex.MobEl.ChargingStation.Common.BE;

namespace Zenvibex.MobEl.ChargingStation.Common.Dal
{
    /// <summary>The station's state, NANDFlash\Zenvibex\StationState.xml, loaded once.</summary>
    public class StationState : XmlFile<StationState>
    {
        public SwInstallationState SwInstallation { get; set; } = new SwInstallationState();
        public bool IsNewVersionDownloaded { get; set; }
        public string NewVersion { get; set; }

        protected override string FileName
        {
            get { return "NANDFlash\\Zenvibex\\StationState.xml"; }
        }
    }
}
