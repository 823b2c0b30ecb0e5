/*
 * Lets a filter chain hold a mix of filter kinds in one array, each serialised under its own class
 * name and rebuilt as the matching class on read.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    public class FilterArray
    {
        /// <summary>
        /// Each listed type is written as an element named after its class, so a FilterBell item
        /// becomes a FilterBell element placed directly inside the parent, with no Filters wrapper.
        /// An IFilter subclass not in this list cannot be serialised here.
        /// </summary>
        [XmlElement(typeof(FilterSallenKey))]
        [XmlElement(typeof(FilterMute))]
        [XmlElement(typeof(FilterBell))]
        [XmlElement(typeof(FilterButterworth))]
        [XmlElement(typeof(FilterLinkwitzRiley))]
        [XmlElement(typeof(FilterShelf2))]
        [XmlElement(typeof(FilterShelf1))]
        [XmlElement(typeof(FilterGain))]
        public IFilter[] Filters { get; set; }
    }

    /// <summary>
    /// An empty class, not an interface, that serves only as the common element type of the Filters
    /// array.
    /// </summary>
    public class IFilter
    {
    }

    public class FilterSallenKey : IFilter
    {
        public double FrequencyHz { get; set; }
        public double Q { get; set; }
        public bool LowPass { get; set; }
    }

    public class FilterButterworth : IFilter
    {
        public uint Order { get; set; }
        public double FrequencyHz { get; set; }
        public bool LowPass { get; set; }
    }

    public class FilterLinkwitzRiley : IFilter
    {
        public uint Order { get; set; }
        public double FrequencyHz { get; set; }
        public bool LowPass { get; set; }
    }

    public class FilterBell : IFilter
    {
        public double FrequencyHz { get; set; }
        public double Q { get; set; }
        public double GainDb { get; set; }
    }

    public class FilterShelf1 : IFilter
    {
        public double FrequencyHz { get; set; }
        public double GainDb { get; set; }
        public bool LowShelf { get; set; }
    }

    public class FilterShelf2 : IFilter
    {
        public double FrequencyHz { get; set; }
        public double GainDb { get; set; }
        public double Q1 { get; set; }
        public double Q2 { get; set; }
        public bool LowShelf { get; set; }
    }

    public class FilterGain : IFilter
    {
        public double GainDb { get; set; }
    }

    /// <summary>
    /// Has no properties, so it serialises as an empty element.
    /// </summary>
    public class FilterMute : IFilter { }
}
