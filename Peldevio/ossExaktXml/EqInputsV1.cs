/*
 * Version 1 EQ input for one input channel: delays keyed by sample rate, a mixed filter chain, and
 * delays named by drive unit.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("EqInputs")]
    public class EqInputsV1 : VersionChecked
    {
        public EqInputsV1()
            : base(1)
        {
        }

        public uint InputChannel { get; set; }
        public InputDelay[] InputDelays { get; set; }
        public FilterArray Filters { get; set; }
        public Delay[] Delays { get; set; }
    }
}
