/*
 * A point source for the room-mode model: a position in room coordinates plus the filter shaping
 * its output, set only by the constructor.
 */
using Peldevio.ossExaktEngine;

namespace Peldevio.ossExaktOptimisation
{
    public class RoomPressureSource
    {
        public RoomPressureSource(double aX, double aY, double aZ, IFilter aFilter)
        {
            this.X = aX;
            this.Y = aY;
            this.Z = aZ;
            this.Filter = aFilter;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public IFilter Filter { get; private set; }
    }
}
