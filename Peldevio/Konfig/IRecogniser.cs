/*
 * Decides whether a device found on the network is one the program handles. Recognise returns the
 * device's recognised form, which later reports itself ready or failed through one of the two
 * callbacks, or null for a device this recogniser leaves alone.
 */
using System;
using CyreTro.Net.ControlPoint;

namespace Peldevio.Konfig
{
    public interface IRecogniser
    {
        ICpDeviceRecognised Recognise(ICpDevice aDevice, Action<ICpDeviceRecognised> aRecognisedOk, Action<ICpDeviceRecognised> aRecognisedError);
    }
}
