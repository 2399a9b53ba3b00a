using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Zenvibex.MobEl.ChargingStation.Common.BE;

namespace Zenvibex.MobEl.ChargingStation.Common.Dal
{
    /// <summary>The station's state, NANDFlash\Zenvibex\StationState.xml, loaded once.</summary>
    public class StationState
    {
        private const string fileName = "NANDFlash\\Zenvibex\\StationState.xml";
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(StationState));
        private static StationState current = null;

        public SwInstallationState SwInstallation { get; set; } = new SwInstallationState();
        public bool IsNewVersionDownloaded { get; set; }
        public string NewVersion { get; set; }

        public static StationState Current
        {
            get
            {
                if (current == null)
                {
                    if (File.Exists(fileName))
                        using (FileStream stream = File.OpenRead(fileName))
                            current = (StationState)serializer.Deserialize(stream);
                    else
                        current = new StationState();
                }
                return current;
            }
        }

        public void WriteToFile(ZenvibexLogger log)
        {
            try
            {
                MemoryStream stream = new MemoryStream();
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
                    serializer.Serialize(writer, this);
                File.WriteAllBytes(fileName, stream.ToArray());
                log.Debug("Station state written to " + fileName);
            }
            catch (Exception exception)
            {
                log.ErrorException("Could not write " + fileName, exception);
            }
        }
    }
}
