/*
 * Immutable record of one connection option: its Pcas value, channel count, speaker type, stream
 * id, image URI and template string, all set once in the constructor.
 */
using Peldevio.ossExaktCompatibility;


namespace Peldevio.Konfig
{
    public class ConnectionInfo
    {
        /// <summary>
        /// Values are stored exactly as given, with no checks or parsing.
        /// </summary>
        public ConnectionInfo( Pcas aPcas, uint aChannels, SpeakerTypeId aSpeakerTypeId, string aStreamId, string aImageUri, string aTemplate )
        {
            Pcas = aPcas;
            Channels = aChannels;
            SpeakerTypeId = aSpeakerTypeId;
            StreamId = aStreamId;
            ImageUri = aImageUri;
            Template = aTemplate;
        }

        public Pcas Pcas { get; private set; }
        public uint Channels { get; private set; }
        public SpeakerTypeId SpeakerTypeId { get; private set; }
        public string StreamId { get; private set; }
        public string ImageUri { get; private set; }
        public string Template { get; private set; }
    }
}
