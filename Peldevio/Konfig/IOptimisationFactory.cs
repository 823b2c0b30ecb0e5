/*
 * A versioned factory for T, built from optimisation XML or from left and right V0 XML.
 */
namespace Peldevio.Konfig
{
    public interface IOptimisationFactory<T>
    {
        uint Version { get; }
        T Create(string aOptimisationXml);
        T CreateFromV0(string aDeviceIdLeft, string aDeviceIdRight, string aOptimisationV0XmlLeft, string aOptimisationV0XmlRight);
    }
}
