/*
 * Holds a point in space as three coordinates that the constructor sets once. The setters are
 * private, so code outside the class can read the position but cannot move it.
 */
namespace Peldevio.ossExaktOptimisation
{
    //-------------------------------------------------------------------------------
    //  The listening point at which the room pressure is calculated.
    //-------------------------------------------------------------------------------
    public class RoomPressureReceiver
    {
        public RoomPressureReceiver(double aX, double aY, double aZ)
        {
            this.X = aX;
            this.Y = aY;
            this.Z = aZ;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
    }
}
