/*
 * Names the targets an installation job can address, and the status that one job or the whole
 * installation can reach.
 */
namespace Zenvibex.MobEl.ChargingStation.Common.BE
{
    public enum InstallationTargetEnum
    {
        ChStatSettings,
        Operations,
        Firmware,
        LightDriverFirmwareV1,
        FirmwareMeterSocket1,
        FirmwareMeterSocket2,
        FirmwareIOController
    }

    public enum SwInstallationStatusEnum { Pending, Completed, PartiallyCompleted, Failed }
}
