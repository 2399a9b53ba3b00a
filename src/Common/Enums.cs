/*
 * Event kinds and a charging status for monitoring events, plus the OCPP protocol versions.
 */
namespace Zenvibex.MobEl.ChargingStation.Common
{
    public enum EventType { ErrorDuringInstallation, StationInstallationFinished }

    public enum ChargingStatusEnum { Downed }

    public enum CentralSystemCommProtocolEnum { OCPP15, OCPP16 }
}
