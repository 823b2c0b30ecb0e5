/*
 * Immutable description of a surface: name, description, two separate type strings (Type and
 * SurfaceType) and a numeric absorption value, all stored as given by the constructor without
 * checks.
 */
namespace Peldevio.Konfig
{
    public class SurfaceInfo
    {
        public SurfaceInfo( string aName, string aDescription, string aType, string aSurfaceType, double aAbsorption )
        {
            Name = aName;
            Description = aDescription;
            Type = aType;
            SurfaceType = aSurfaceType;
            Absorption = aAbsorption;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Type { get; private set; }
        public string SurfaceType { get; private set; }
        public double Absorption { get; private set; }
    }
}
