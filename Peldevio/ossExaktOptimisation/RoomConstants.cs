/*
 * Defines the speed of sound and air density as shared compile-time constants.
 */
namespace Peldevio.ossExaktOptimisation
{
    // Physical constants.
    public static class RoomConstants
    {
        public const double SpeedOfSound = 344; // ms-1
        public const double AirDensity = 1.2063953488372092; // kgm-3
    }
}
