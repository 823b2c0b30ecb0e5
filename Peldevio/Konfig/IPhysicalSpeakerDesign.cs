/*
 * A read-only description of a physical speaker design: its type id, space type, XML and metrics.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public interface IPhysicalSpeakerDesign
    {
        SpeakerTypeId SpeakerTypeId { get; }
        ESpaceType SpaceType { get; }
        string Xml { get; }
        SpeakerMetricsV1 SpeakerMetrics { get; }
    }
}
