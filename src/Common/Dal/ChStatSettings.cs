using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Zenvibex.MobEl.ChargingStation.Common;

namespace Zenvibex.MobEl.ChargingStation.Common.Dal
{
    /// <summary>
    /// The station's settings, NANDFlash\Zenvibex\ChargingStationSettings.xml, loaded once. Old
    /// elements that the class no longer has are ignored on loading.
    /// </summary>
    public class ChStatSettings
    {
        private const string fileName = "NANDFlash\\Zenvibex\\ChargingStationSettings.xml";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(ChStatSettings));
        private static ChStatSettings current = null;

        public class ChSpotSettings
        {
            public string SocketCode { get; set; }
            public byte MeterSlaveNumber { get; set; }
            public bool IsChargingPowerThreePhase { get; set; }
            public int CustomMaxCurrentForSocket { get; set; }
            public int MinChargingCurrentThreePhase { get; set; }
        }

        public byte IOControllerSlaveNumber { get; set; } = 20;
        public byte IEC61851SlaveNumber { get; set; } = 10;
        public byte LightDriverSlaveAddress { get; set; } = 30;
        public string ModbusPortName { get; set; } = "COM1";
        public ChSpotSettings[] ChargingSpots { get; set; } = new ChSpotSettings[0];
        public int MaxCurrentForStation { get; set; }
        public string DNS { get; set; }
        public CentralSystemCommProtocolEnum MonitoringCommunicationProtocol { get; set; }
        public string MonitoringWSAddress { get; set; }
        public string AuthenticationMethodVersion { get; set; }
        public ServiceInfo[] StationServices { get; set; }

        public static ChStatSettings Current
        {
            get
            {
                if (current == null)
                {
                    if (File.Exists(fileName))
                        using (FileStream stream = File.OpenRead(fileName))
                            current = (ChStatSettings)serializer.Deserialize(stream);
                    else
                        current = new ChStatSettings();
                }
                return current;
            }
        }

        /// <summary>Writes the settings back, indented, one element a line.</summary>
        public void WriteToFile(ZenvibexLogger log)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
                    serializer.Serialize(writer, this);
                File.WriteAllBytes(fileName, stream.ToArray());
                log.Debug("Settings written to " + fileName);
            }
            catch (Exception exception)
            {
                log.ErrorException("Could not write " + fileName, exception);
            }
        }
    }
}
