/*
 * Pairs a measurement's XML text with a root path string.
 */
namespace Peldevio.ossExaktReprog
{
    public interface IMeasurementXml
    {
        string Xml { get; }
        string RootPath { get; }
    }
}
