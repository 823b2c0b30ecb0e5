/*
 * Defines a base that pins each XML contract to one version number, plus three successive shapes
 * of the Configuration document built on it. All three share the element name Configuration, so
 * only their version attribute tells them apart, and reading XML into the wrong class fails once
 * that attribute is read. V1 ties measurements to input channels, V2 adds per-channel mixing
 * coefficients, and V3 splits speakers, input channels, measurements and sample-rate-keyed filter
 * delays into separate arrays.
 */
using System;
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [Serializable]
    public class VersionChecked
    {
        /// <summary>
        /// Set only by the protected constructor; the public setter never changes it.
        /// </summary>
        private uint iVersion;

        /// <summary>
        /// Derived classes cannot chain to this, so each must pass its version to the protected
        /// constructor. XmlSerializer uses their own public parameterless constructors instead.
        /// </summary>
        private VersionChecked() { }

        protected VersionChecked(uint aVersion)
        {
            iVersion = aVersion;
        }

        [XmlAttribute("version")]
        public uint Version
        {
            get { return iVersion; }
            // XmlSerializer calls this while reading the version attribute. A value other than the
            // constructor's throws and deserialisation fails: for example, version="2" read into
            // ConfigurationV1. If the attribute is absent, the setter is never called and the
            // constructor's value stays.
            set
            {
                if (value != iVersion)
                {
                    throw new InvalidOperationException();
                }
            }
        }
    }

    [XmlType("Configuration")]
    public class ConfigurationV1 : VersionChecked
    {
        public ConfigurationV1()
            : base(1)
        {
        }

        public class BuildArtifact
        {
            public string Id { get; set; }
        }

        public class Measurement
        {
            public uint InputChannel { get; set; }
            public string SerialNumber { get; set; }
            public DateTime Date { get; set; }
        }

        //setters needed for serialization
        public BuildArtifact[] BuildArtifacts { get; set; }
        public Measurement[] Measurements { get; set; }
    };

    [Serializable]
    [XmlType("Configuration")]
    public class ConfigurationV2 : VersionChecked
    {
        public ConfigurationV2()
            : base(2)
        {
        }

        //setters needed for serialization
        [Serializable]
        public class BuildArtifact
        {
            public string Id { get; set; }
        }
        public BuildArtifact[] BuildArtifacts { get; set; }

        [Serializable]
        public class Measurement
        {
            public uint InputChannel { get; set; }
            public string SerialNumber { get; set; }
            public DateTime Date { get; set; }
        }
        public Measurement[] Measurements { get; set; }

        [Serializable]
        public class ExaktEngineInputMixingCoefficients
        {
            public uint InputChannel { get; set; }
            public double[] AudioChannelCoefficients { get; set; }
        }
        public ExaktEngineInputMixingCoefficients[] MixingCoefficients { get; set; }
    };

    [Serializable]
    [XmlType("Configuration")]
    public class ConfigurationV3 : VersionChecked
    {
        public ConfigurationV3()
            : base(3)
        {
        }

        [Serializable]
        public class BuildArtifact
        {
            public string Id { get; set; }
        }
        public BuildArtifact[] BuildArtifacts { get; set; }

        [Serializable]
        public class Speaker
        {
            public string SerialNumber { get; set; }
        }
        public Speaker[] Speakers { get; set; }

        [Serializable]
        public class InputChannel
        {
            public uint SpeakerIndex { get; set; }
            public double[] AudioChannelCoefficients { get; set; }
        }
        public InputChannel[] InputChannels { get; set; }

        [Serializable]
        public class Measurement
        {
            public string SerialNumber { get; set; }
            public DateTime Date { get; set; }
        }
        public Measurement[] Measurements { get; set; }

        [Serializable]
        public class FilterDelay
        {
            public uint SampleRate { get; set; }
            public double Microseconds { get; set; }
        }
        public FilterDelay[] FilterDelays { get; set; }
    };
}
