/*
 * Small value types shared by the other contracts: 3-D vectors of doubles and of unsigned
 * integers, a delay named by drive unit, and a delay keyed by sample rate.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    public class Vector
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class VectorUint
    {
        public uint X { get; set; }
        public uint Y { get; set; }
        public uint Z { get; set; }
    }

    public class Delay
    {
        public string DriveUnit { get; set; }
        public double Microseconds { get; set; }
    }

    public class InputDelay
    {
        public uint SampleRate { get; set; }
        public double Microseconds { get; set; }
    }
}
