/*
 * Declares a public class in the Konfig namespace with no members.
 */
namespace Peldevio.Konfig
{
    public class ExaktDeviceSource
    {
    }
}
