/*
 * Immutable record linking a speaker type id to the display name and image URI of that speaker
 * variant, all fixed by the constructor.
 */
using Peldevio.ossExaktCompatibility;


namespace Peldevio.Konfig
{
    public class SpeakerVariantInfo
    {
        public SpeakerVariantInfo( SpeakerTypeId aSpeakerTypeId, string aName, string aImageUri )
        {
            SpeakerTypeId = aSpeakerTypeId;
            Name = aName;
            ImageUri = aImageUri;
        }

        public SpeakerTypeId SpeakerTypeId { get; private set; }
        public string Name { get; private set; }
        public string ImageUri { get; private set; }
    }
}
