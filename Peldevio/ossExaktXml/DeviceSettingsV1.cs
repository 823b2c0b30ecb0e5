/*
 * Maps DeviceSettings XML to and from objects through XmlSerializer. The root holds an id element
 * and an info element. Inside info, a hardware wrapper lists entity elements and a bitstream
 * element names one Bitstream member.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("DeviceSettings")]
    public class DeviceSettingsV1
    {
        public class InfoElement
        {
            /// <summary>
            /// Entities serialise inside one hardware wrapper element, with one entity element per
            /// item.
            /// </summary>
            [XmlArray("hardware")]
            [XmlArrayItem("entity")]
            public Entity[] Entities { get; set; }

            [XmlElement("bitstream")]
            public Bitstream Bitstream { get; set; }
        }

        public class Entity
        {
            [XmlElement("Id")]
            public string Id { get; set; }
            [XmlElement("PCAS")]
            public string Pcas { get; set; }
            [XmlElement("serial")]
            public string Serial { get; set; }
            [XmlElement("parent_serial")]
            public string ParentSerial { get; set; }
        }

        [XmlElement("id")]
        public string Id { get; set; }

        [XmlElement("info")]
        public InfoElement Info { get; set; }

        /// <summary>
        /// XmlSerializer reads the bitstream text as a member name; any other text makes
        /// deserialisation throw.
        /// </summary>
        public enum Bitstream
        {
            Main,
            Fallback,
            FallbackInMain,
            Exaktbin
        }
    }
}
