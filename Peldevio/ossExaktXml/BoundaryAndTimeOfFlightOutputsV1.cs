/*
 * Two version 1 output contracts: boundary outputs holding a single bell filter, and
 * time-of-flight outputs holding delays named by drive unit.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("BoundaryOutputs")]
    public class BoundaryOutputsV1 : VersionChecked
    {
        public BoundaryOutputsV1()
            : base(1)
        {
        }

        public FilterBell Filter { get; set; }
    }

    [XmlType("TimeOfFlightOutputs")]
    public class TimeOfFlightOutputsV1 : VersionChecked
    {
        public TimeOfFlightOutputsV1()
            : base(1)
        {
        }

        public Delay[] Delays { get; set; }
    }
}
