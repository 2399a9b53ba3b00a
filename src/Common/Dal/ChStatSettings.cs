/*
 * Holds the station settings that Current loads through XmlFile. A property missing from the file
 * keeps the default set here. The slave numbers are bytes, so a value above 255 makes loading
 * fail.
 */
namespace Zenvibex.MobEl.ChargingStation.Common.Dal
{
    /// <summary>
    /// The station's settings, NANDFlash\Zenvibex\ChargingStationSettings.xml, loaded once. Old
    /// elements that the class no longer has are ignored on loading.
    /// </summary>
    public class ChStatSettings : XmlFile<ChStatSettings>
    {
        public class ChSpotSettings
        {
            public string SocketCode { get; set; }
            public byte MeterSlaveNumber { get; set; }
            public bool IsChargingPowerThreePhase { get; set; }
            public int CustomMaxCurrentForSocket { get; set; }
            public int MinChargingCurrentThreePhase { get; set; }
        }

        /// <summary>
        /// ModbusListener polls this slave for its status registers.
        /// </summary>
        public byte IOControllerSlaveNumber { get; set; } = 20;
        public byte IEC61851SlaveNumber { get; set; } = 10;
        public byte LightDriverSlaveAddress { get; set; } = 30;
        /// <summary>
        /// Modbus.Create opens this port.
        /// </summary>
        public string ModbusPortName { get; set; } = "COM1";
        public ChSpotSettings[] ChargingSpots { get; set; } = new ChSpotSettings[0];
        public int MaxCurrentForStation { get; set; }
        public string DNS { get; set; }
        public CentralSystemCommProtocolEnum MonitoringCommunicationProtocol { get; set; }
        public string MonitoringWSAddress { get; set; }
        public string AuthenticationMethodVersion { get; set; }
        /// <summary>
        /// This property has no default, so it is null when the file lacks the element, and
        /// Utils.GetStationServices passes it on as is.
        /// </summary>
        public ServiceInfo[] StationServices { get; set; }

        protected override string FileName
        {
            get { return "NANDFlash\\Zenvibex\\ChargingStationSettings.xml"; }
        }
    }
}
