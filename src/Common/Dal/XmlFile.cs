/*
 * Each closed type T gets its own serializer and cached instance, because static fields belong to
 * each generic instantiation separately.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Zenvibex.MobEl.ChargingStation.Common.Dal
{
    /// <summary>
    /// An object kept in an XML file: Current loads it once (defaults when the file is absent), and
    /// WriteToFile writes it back, indented, one element a line.
    /// </summary>
    public abstract class XmlFile<T> where T : XmlFile<T>, new()
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(T));
        private static T current = null;

        protected abstract string FileName { get; }

        public static T Current
        {
            get
            {
                // The default instance is created first only so that the abstract FileName can be
                // read, and it is then replaced by the file's contents. If Deserialize throws on a
                // malformed file, the exception leaves Current, and later reads return the
                // defaults that were already cached.
                if (current == null)
                {
                    current = new T();
                    if (File.Exists(current.FileName))
                        using (FileStream stream = File.OpenRead(current.FileName))
                            current = (T)serializer.Deserialize(stream);
                }
                return current;
            }
        }

        public void WriteToFile(ZenvibexLogger log)
        {
            try
            {
                // Serializing to memory first means the file is untouched if serialization throws.
                // Failures in either step are logged, not thrown.
                MemoryStream stream = new MemoryStream();
                using (XmlWriter writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
                    serializer.Serialize(writer, this);
                File.WriteAllBytes(FileName, stream.ToArray());
                log.Debug("Written " + FileName);
            }
            catch (Exception exception)
            {
                log.ErrorException("Could not write " + FileName, exception);
            }
        }
    }
}
