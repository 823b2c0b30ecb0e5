using System.Collections.Generic;

namespace Peldevio.ossExaktOptimisation
{
    //-------------------------------------------------------------------------------
    //  Supplies the sources used for room mode calculation.
    //-------------------------------------------------------------------------------
    public interface IRoomModeSources
    {
        IEnumerable<RoomPressureSource> Sources { get; }
    }
}
