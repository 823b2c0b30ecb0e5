/*
 * Two more version 1 contracts: a bare list of build artifacts that reuses ConfigurationV1's
 * artifact type, and a configuration with one compiler artifact and the speaker's make and type,
 * written under the element name Configuration.
 */
using System.Xml.Serialization;

namespace Peldevio.ossExaktXml
{
    [XmlType("BuildArtifacts")]
    public class BuildArtifactsV1 : VersionChecked
    {
        public BuildArtifactsV1()
            : base(1)
        {
        }

        public ConfigurationV1.BuildArtifact[] BuildArtifacts { get; set; }
    }

    [XmlType("Configuration")]
    public class DsConfigurationV1 : VersionChecked
    {
        public DsConfigurationV1()
            : base(1)
        {
        }

        public ConfigurationV1.BuildArtifact Compiler { get; set; }

        public string SpeakerManufacturer { get; set; }

        public string SpeakerType { get; set; }
    }
}
