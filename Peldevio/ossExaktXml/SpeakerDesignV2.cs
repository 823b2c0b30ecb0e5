/*
 * Maps a speaker crossover design document, with snake_case element names, onto nested classes,
 * and adds a helper that reads a named number out of a model's free-form params block. The root
 * holds an xover with design metadata and a list of speakers. Each speaker has drive units that
 * carry roll-on and roll-off models and two lists of sos entries. Constructors seed defaults
 * (current time, FFT window, sos scope) that survive deserialisation wherever the XML omits those
 * elements.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    /// <summary>
    /// With no XmlRoot attribute, this type name also becomes the root element name, so the
    /// document root is info. The nested Info class is a separate element inside xover.
    /// </summary>
    [XmlType("info")]
    public class SpeakerDesignV2
    {
        [XmlElement("xover")]
        public Xover Crossover { get; set; }

        public class Xover
        {
            [XmlElement("info")]
            public Info Info { get; set; }

            [XmlElement("design")]
            public Design Design { get; set; }
        }

        public class Info
        {
            [XmlElement("design_name")]
            public string DesignName { get; set; }

            [XmlElement("designer")]
            public string Designer { get; set; }

            [XmlElement("date")]
            public Date Date { get; set; }

            [XmlElement("version")]
            public string Version { get; set; }

            [XmlElement("variant")]
            public string Variant { get; set; }

            [XmlElement("compatibility")]
            public string Compatibility { get; set; }
        }

        public class Date
        {
            /// <summary>
            /// XmlSerializer calls this before filling the fields, so any of year to sec missing
            /// from the XML keeps the current local time's value. For example, a date with no sec
            /// element gets the second at which it was read.
            /// </summary>
            public Date()
                : this(DateTime.Now)
            {
            }

            public Date(DateTime aDateTime)
            {
                Year = aDateTime.Year;
                Month = aDateTime.Month;
                Day = aDateTime.Day;
                Hour = aDateTime.Hour;
                Minute = aDateTime.Minute;
                Second = aDateTime.Second;
            }

            [XmlElement("year")]
            public int Year { get; set; }

            [XmlElement("month")]
            public int Month { get; set; }

            [XmlElement("day")]
            public int Day { get; set; }

            [XmlElement("hour")]
            public int Hour { get; set; }

            [XmlElement("min")]
            public int Minute { get; set; }

            [XmlElement("sec")]
            public int Second { get; set; }
        }

        public class Design
        {
            [XmlElement("speaker")]
            public Speaker[] Speakers { get; set; }
        }

        public class Speaker
        {
            [XmlElement("name")]
            public string Name { get; set; }

            [XmlElement("input_channel")]
            public uint InputChannel { get; set; }

            [XmlElement("gain")]
            public double GainDb { get; set; }

            /// <summary>
            /// Held as a byte rather than a bool, so the element carries a number such as 1 instead
            /// of true; values must fit 0 to 255.
            /// </summary>
            [XmlElement("min_phase")]
            public byte MinimumPhase { get; set; }

            /// <summary>
            /// XmlElement on the array writes each drive unit as a repeated drive_unit child of
            /// speaker, with no wrapper element.
            /// </summary>
            [XmlElement("drive_unit")]
            public DriveUnit[] DriveUnits { get; set; }
        }

        public class DriveUnit
        {
            public DriveUnit()
            {
                // This default is kept when the XML has no fft_win element.
                FftWindow = 6.25;
            }

            [XmlElement("name")]
            public string Name { get; set; }

            [XmlElement("output_channel")]
            public uint OutputChannel { get; set; }

            [XmlElement("xover_channel")]
            public uint CrossoverChannel { get; set; }

            [XmlElement("model")]
            public Model Model { get; set; }

            [XmlElement("f_on")]
            public double RollOnFrequencyHz { get; set; }

            [XmlElement("roll_on_type")]
            public uint RollOnType { get; set; }

            [XmlElement("roll_on_order")]
            public uint RollOnOrder { get; set; }

            [XmlElement("f_off")]
            public double RollOffFrequencyHz { get; set; }

            [XmlElement("roll_off_type")]
            public uint RollOffType { get; set; }

            [XmlElement("roll_off_order")]
            public uint RollOffOrder { get; set; }

            [XmlElement("gain")]
            public double GainDb { get; set; }

            [XmlElement("invert")]
            public byte Invert { get; set; }

            [XmlElement("delay")]
            public double Delay { get; set; }

            [XmlElement("num_eqs")]
            public uint NumEqs { get; set; }

            [XmlElement("fft_segs")]
            public uint FftSegments { get; set; }

            [XmlElement("fft_win")]
            public double FftWindow { get; set; }

            [XmlElement("keep_awake")]
            public byte KeepAwake { get; set; }

            /// <summary>
            /// XmlArray adds an eq wrapper element whose children are sos items, named by the
            /// XmlType on Sos.
            /// </summary>
            [XmlArray("eq")]
            public Sos[] Eq { get; set; }

            [XmlArray("filter")]
            public Sos[] Filter { get; set; }
        }

        public class Model
        {
            [XmlElement("roll_on")]
            public SubModel RollOn { get; set; }

            [XmlElement("roll_off")]
            public SubModel RollOff { get; set; }
        }

        public class SubModel
        {
            [XmlElement("type")]
            public uint Type { get; set; }

            [XmlElement("scope")]
            public uint Scope { get; set; }

            [XmlElement("params")]
            public Params Params { get; set; }
        }

        public class Params
        {
            /// <summary>
            /// Captures every child element of params whatever its name, so different model types
            /// can carry different parameters; GetParameter reads them back by name.
            /// </summary>
            [XmlAnyElement]
            public object[] Parameters { get; set; }
        }

        [XmlType("sos")]
        public class Sos
        {
            public Sos()
            {
                // This default stays when the XML has no scope element.
                Scope = 1;
            }

            [XmlElement("global")]
            public byte Global { get; set; }

            [XmlElement("min_phase")]
            public byte MinimumPhase { get; set; }

            [XmlElement("scope")]
            public byte Scope { get; set; }

            [XmlElement("type")]
            public uint Type { get; set; }

            [XmlElement("f1")]
            public double F1 { get; set; }

            [XmlElement("f2")]
            public double F2 { get; set; }

            [XmlElement("q1")]
            public double Q1 { get; set; }

            [XmlElement("q2")]
            public double Q2 { get; set; }

            [XmlElement("k1")]
            public double K1 { get; set; }

            [XmlElement("k2")]
            public double K2 { get; set; }

            [XmlElement("g")]
            public double Gain { get; set; }
        }
    }

    public static class XmlCrossoverParamsExtensions
    {
        public static double GetParameter(this SpeakerDesignV2.Params aParams, string aName)
        {
            // SingleOrDefault returns the one child named aName, returns null when none exists,
            // and throws InvalidOperationException if two children share that name.
            var xParam = aParams.Parameters.Select(p => p as XmlElement).SingleOrDefault(p => p.Name == aName);
            // A missing parameter is reported as ArgumentException rather than returning a
            // default.
            if (xParam == null)
                throw new ArgumentException();

            // Invariant culture keeps the decimal point fixed, so the text 0.707 parses to 0.707
            // whatever the machine's regional settings.
            return double.Parse(xParam.InnerText, CultureInfo.InvariantCulture);
        }
    }
}
