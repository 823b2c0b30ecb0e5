/*
 * Immutable record of a manufacturer's id, display name and image URI, each stored exactly as
 * passed to the constructor.
 */
namespace Peldevio.Konfig
{
    public class ManufacturerInfo
    {
        public ManufacturerInfo( string aId, string aName, string aImageUri )
        {
            Id = aId;
            Name = aName;
            ImageUri = aImageUri;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
        public string ImageUri { get; private set; }
    }
}
