/*
 * Identifies a speaker type by a manufacturer code and a model code, and gives it value equality.
 * Two separately built ids with the same codes compare equal through ==, != and Equals, and hash
 * alike in dictionaries or sets. Both codes are set once, at construction.
 */
namespace Peldevio.ossExaktCompatibility
{
    public class SpeakerTypeId
    {
        public SpeakerTypeId(string aManufacturerId, string aModelId)
        {
            ManufacturerId = aManufacturerId;
            ModelId = aModelId;
        }

        public string ManufacturerId { get; private set; }

        public string ModelId { get; private set; }

        public static bool operator==(SpeakerTypeId aA, SpeakerTypeId aB)
        {
            // This also covers both arguments being null, which count as equal.
            if (object.ReferenceEquals(aA, aB))
            {
                return true;
            }

            // Casting to object keeps these null checks from calling this operator again.
            if (((object)aA == null) || ((object)aB == null))
            {
                return false;
            }

            return ((aA.ManufacturerId == aB.ManufacturerId) && (aA.ModelId == aB.ModelId));
        }

        public static bool operator!=(SpeakerTypeId aA, SpeakerTypeId aB)
        {
            return !(aA == aB);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            SpeakerTypeId lSpeakerTypeId = obj as SpeakerTypeId;
            if ((object)lSpeakerTypeId == null)
            {
                return false;
            }

            return ((ManufacturerId == lSpeakerTypeId.ManufacturerId) && (ModelId == lSpeakerTypeId.ModelId));
        }

        /// <summary>
        /// Equal ids always give equal hashes. A null code is skipped, so ("A", null) hashes as "A"
        /// alone, and two null codes give 0.
        /// </summary>
        public override int GetHashCode()
        {
            if ((ManufacturerId != null) && (ModelId != null))
            {
                return ManufacturerId.GetHashCode() ^ ModelId.GetHashCode();
            }

            if (ManufacturerId != null)
            {
                return ManufacturerId.GetHashCode();
            }
            
            if (ModelId != null)
            {
                return ModelId.GetHashCode();
            }

            return 0;
        }
    }
}
