using Peldevio.ossExaktXml;

namespace Peldevio.ossExaktOptimisation
{
    //-------------------------------------------------------------------------------
    //  Encapsulates ability to calculate direct field speaker position.
    //-------------------------------------------------------------------------------
    public interface ISpeakerXform
    {
        Vector Xform(Vector aPosition);
    }
}
