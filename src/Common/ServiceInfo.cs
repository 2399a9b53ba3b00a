/*
 * Describes one station service by its name and executable, and marks the main one.
 */
namespace Zenvibex.MobEl.ChargingStation.Common
{
    public class ServiceInfo
    {
        public string ServiceName { get; set; }
        public string Executable { get; set; }
        public bool IsMainService { get; set; }
    }
}
