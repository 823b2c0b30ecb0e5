/*
 * Version 1 list of room modes, each pairing a bell filter with an unsigned three-component order.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("RoomModeOutputs")]
    public class RoomModeOutputsV1 : VersionChecked
    {
        public RoomModeOutputsV1()
            : base(1)
        {
        }

        public class RoomMode
        {
            public FilterBell Filter { get; set; }
            public VectorUint Order { get; set; }
        }

        public RoomMode[] RoomModes { get; set; }
    }
}
