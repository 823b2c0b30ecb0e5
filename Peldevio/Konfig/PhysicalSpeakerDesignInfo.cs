/*
 * Pairs a speaker type with its design XML and parses that XML into SpeakerMetricsV1 once, in the
 * constructor, keeping both the raw text and the parsed metrics.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;


namespace Peldevio.Konfig
{
    public class PhysicalSpeakerDesignInfo
    {
        public PhysicalSpeakerDesignInfo( SpeakerTypeId aSpeakerTypeId, string aXml )
        {
            SpeakerTypeId = aSpeakerTypeId;
            Xml = aXml;
            SpeakerMetrics = Serialiser.Deserialise< SpeakerMetricsV1 >( aXml );
        }

        public SpeakerTypeId SpeakerTypeId { get; private set; }
        public string Xml { get; private set; }
        public SpeakerMetricsV1 SpeakerMetrics { get; private set; }
    }
}
