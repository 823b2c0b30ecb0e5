/*
 * Reads only the version attribute of a Configuration root element. Its other child elements are
 * unknown to Configuration and are skipped, and the plain setter accepts any value, unlike the
 * check that VersionChecked applies.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    public class Versioned<T> where T : Versioned<T>
    {
        [XmlAttribute("version")]
        public uint Version { get; set; }

        public static uint ReadVersion(string aXml)
        {
            var xDeserialized = Serialiser.Deserialise<T>(aXml);
            return xDeserialized.Version;
        }
    }

    [XmlType("Configuration")]
    public class Configuration : Versioned<Configuration>
    {
    }
}
