/*
 * A player that can be reprogrammed, followed across its modes: seen in main mode, in fallback mode,
 * or off the network (while it restarts during an update).
 */
namespace Peldevio.Konfig
{
    public class CpDeviceReprogrammable
    {
        public enum EStatus
        {
            eOff,
            eMain,
            eFallback
        }
    }
}
