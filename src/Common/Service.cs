using System;

namespace Zenvibex.MobEl.ChargingStation.Common
{
    public class Service
    {
        public Guid ServiceGuid { get; set; }

        /// <summary>Hands the control code to the service manager.</summary>
        public static void ChangeServiceState(Guid serviceGuid, int controlCode)
        {
            WindowsCE.ServiceManager.SendControlCode(serviceGuid, controlCode);
        }
    }
}
