/*
 * Immutable record of a system variant: its Pcas value, speaker type, channel count and stream id,
 * plus a ConnectionUri string, all set once in the constructor and never changed afterwards.
 */
using Peldevio.ossExaktCompatibility;


namespace Peldevio.Konfig
{
    public class SystemVariantInfo
    {
        public SystemVariantInfo( Pcas aPcas, SpeakerTypeId aSpeakerTypeId, uint aChannels, string aStreamId, string aConnectionUri )
        {
            Pcas = aPcas;
            SpeakerTypeId = aSpeakerTypeId;
            Channels = aChannels;
            StreamId = aStreamId;
            ConnectionUri = aConnectionUri;
        }

        public Pcas Pcas { get; private set; }
        public SpeakerTypeId SpeakerTypeId { get; private set; }
        public uint Channels { get; private set; }
        public string StreamId { get; private set; }
        public string ConnectionUri { get; private set; }
    }
}
