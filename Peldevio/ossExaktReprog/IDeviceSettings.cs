/*
 * Gives a read-only view of a device's settings: its identity, hardware entities and bitstream,
 * and its firmware, crossover and eq XML texts.
 */
using System;

using static Peldevio.ossExaktXml.DeviceSettingsV1;


namespace Peldevio.ossExaktReprog
{
    public interface IDeviceSettings
    {
        String Id { get; }

        Entity[] Hardware { get; }

        Bitstream Bitstream { get; }

        String FirmwareXml { get; }

        String CrossoverXml { get; }

        String EqXml { get; }
    }
}
