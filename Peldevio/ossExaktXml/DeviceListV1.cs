/*
 * Lists devices with string fields only and has no version attribute. XmlElement on the list
 * places each Device element directly under DeviceList, with no wrapper element.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("DeviceList")]
    public class DeviceListV1
    {
        [XmlType("Device")]
        public class Device
        {
            public string Id { get; set; }
            public string Domain { get; set; }
            public string Type { get; set; }
            public string Model { get; set; }
            public string Serial { get; set; }
            public string Version { get; set; }
        }

        [XmlElement("Device")]
        public List<Device> Devices { get; set; }
    }
}
