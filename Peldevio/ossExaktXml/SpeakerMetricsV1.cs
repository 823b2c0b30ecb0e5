/*
 * Version 1 contract describing a speaker's physical layout: named drive units and ports located
 * by 3-D vectors, ports carrying their own filter chains, plus width, manufacturer, model and two
 * measurement strings.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("SpeakerMetrics")]
    public class SpeakerMetricsV1 : VersionChecked
    {
        public SpeakerMetricsV1()
            : base(1)
        {
        }

        public DriveUnit[] DriveUnits { get; set; }

        public Port[] Ports { get; set; }

        public double Width { get; set; }

        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string XYMeas { get; set; }

        public string ZMeas { get; set; }


        public class DriveUnit
        {
            public string Name { get; set; }
            public string Alias { get; set; }
            public Vector Position { get; set; }
            public bool RoomModeSource { get; set; }
        }

        public class Port
        {
            public Vector Position { get; set; }
            /// <summary>
            /// Uses the same mixed filter array as EqInputsV1, so port filters serialise as
            /// FilterBell, FilterGain and similar elements.
            /// </summary>
            public FilterArray Filters { get; set; }
        }
    }
}
