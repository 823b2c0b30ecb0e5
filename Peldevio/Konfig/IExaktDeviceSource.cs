namespace Peldevio.Konfig
{
    // A device that feeds audio into the hub rather than playing it.
    public interface IExaktDeviceSource : IExaktDevice
    {
    }
}
