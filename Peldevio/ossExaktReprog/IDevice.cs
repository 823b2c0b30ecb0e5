/*
 * Describes a reprogrammable device with one Uri-taking operation per image kind, a ready,
 * ready-with-error or busy status, its stored settings, and an event for status changes.
 */
using System;


using static Peldevio.ossExaktXml.DeviceSettingsV1;
using static Peldevio.ossExaktXml.DeviceListV1;

namespace Peldevio.ossExaktReprog
{
    public enum EDeviceStatus
    {
        eReady,
        eReadyError,
        eBusy
    }

    public interface IDevice
    {
        Device Info { get; }

        void ReprogramMain(Uri aUri);
        void ReprogramFallback(Uri aUri);
        void ReprogramCoefficients(Uri aUri);
        void ReprogramEq(Uri aUri);

        EDeviceStatus Status { get; }

        IDeviceSettings DeviceSettings { get; }

        event EventHandler EventStatusChanged;
    }
}
