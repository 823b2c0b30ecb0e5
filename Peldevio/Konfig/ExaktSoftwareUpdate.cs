/*
 * Holds the result of an update check: the room configuration to install and the per-speaker
 * measurements, each flagged true when newer than the copy stored on the device. Both values are
 * set once in the constructor.
 */
namespace Peldevio.Konfig
{
    using System;
    using System.Collections.Generic;

    using Peldevio.ossExaktCompatibility;

    internal class ExaktSoftwareUpdate
    {
        private readonly RoomConfiguration iRoomConfiguration;
        private readonly IEnumerable<Tuple<IExaktMeasurements, bool>> iMeasurements;

        public ExaktSoftwareUpdate(RoomConfiguration aRoomConfiguration, IEnumerable<Tuple<IExaktMeasurements, bool>> aMeasurements)
        {
            this.iRoomConfiguration = aRoomConfiguration;
            // The sequence is kept by reference, not copied.
            this.iMeasurements = aMeasurements;
        }

        public RoomConfiguration RoomConfiguration
        {
            get
            {
                return this.iRoomConfiguration;
            }
        }

        public IEnumerable<Tuple<IExaktMeasurements, bool>> Measurements
        {
            get
            {
                return this.iMeasurements;
            }
        }
    }
}
