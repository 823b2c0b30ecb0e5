/*
 * Converts a stored format 0 optimisation, in which the left and right speakers each had their own
 * XML, into one format 1 record, and reads format 1 XML directly. The left speaker's record
 * supplies the shared parameters, the treble filter and the room-mode filters. Each side adds its
 * own boundary filter and time-of-flight delays, tagged with the device id passed for that side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class OptimisationV1Factory : IOptimisationFactory<OptimisationV1>
    {
        #region IOptimisationFactory implementation
        
        public uint Version
        {
            get {
                // The format number this factory produces.
                return 1;
            }
        }
        
        public OptimisationV1 CreateFromV0(string aDeviceIdLeft, string aDeviceIdRight, string aOptimisationV0XmlLeft, string aOptimisationV0XmlRight)
        {
            var optV0Left = Serialiser.Deserialise<OptimisationV0>(aOptimisationV0XmlLeft);
            var optV0Right = Serialiser.Deserialise<OptimisationV0>(aOptimisationV0XmlRight);
            
            var optV1 = new OptimisationV1();
            // The V1 record shares the left V0's Parameters object, so clearing
            // OptimiseForPlacement below changes that object too.
            optV1.Parameters = optV0Left.Parameters;
            // No bass filter is carried over.
            optV1.BassFilter = null;
            optV1.TrebleFilter = optV0Left.TrebleFilter;
            // Each left room-mode filter becomes both an output and an adjusted filter with the
            // same frequency, gain and Q, so the adjusted set starts equal to the computed one,
            // and a missing Order becomes an empty VectorUint. With room modes off,
            // RoomModeOptimisation is not set here.
            if (optV1.Parameters.OptimiseForRoomModes)
            {
                optV1.RoomModeOptimisation = new OptimisationV1.RoomModeOpt()
                {
                    Outputs = new RoomModeOutputsV1()
                    {
                        RoomModes = optV0Left.RoomModeFilters.Select(rm =>
                            new RoomModeOutputsV1.RoomMode()
                                {
                                    Filter = new FilterBell()
                                        {
                                            FrequencyHz = rm.FrequencyHz,
                                            GainDb = rm.GainDb,
                                            Q = rm.Q,
                                        },
                                    Order = rm.Order ?? new VectorUint(),
                                }).ToArray(),
                    },
                    AdjustedFilters = optV0Left.RoomModeFilters.Select(rm =>
                            new FilterBell()
                                {
                                    FrequencyHz = rm.FrequencyHz,
                                    GainDb = rm.GainDb,
                                    Q = rm.Q,
                                }).ToArray(),
                };
            }
            // Placement needs a boundary filter on both sides; if either is missing, both sides
            // are dropped and the placement flag is cleared. For example, with placement on, a
            // left filter present and the right one null, both boundary optimisations end up null
            // and OptimiseForPlacement ends up false.
            if (optV1.Parameters.OptimiseForPlacement && optV0Left.BoundaryFilter != null && optV0Right.BoundaryFilter != null)
            {
                // The output filter and the adjusted filter start as the same object, on input
                // channel 0.
                optV1.BoundaryOptimisationLeft = new OptimisationV1.BoundaryOpt()
                {
                    DeviceId = aDeviceIdLeft,
                    InputChannel = 0,
                    Outputs = new BoundaryOutputsV1()
                        {
                            Filter = optV0Left.BoundaryFilter,
                        },
                    AdjustedFilter = optV0Left.BoundaryFilter,
                };
                optV1.BoundaryOptimisationRight = new OptimisationV1.BoundaryOpt()
                {
                    DeviceId = aDeviceIdRight,
                    InputChannel = 0,
                    Outputs = new BoundaryOutputsV1()
                        {
                            Filter = optV0Right.BoundaryFilter,
                        },
                    AdjustedFilter = optV0Right.BoundaryFilter,
                };
            }
            else
            {
                optV1.BoundaryOptimisationLeft = null;
                optV1.BoundaryOptimisationRight = null;
                optV1.Parameters.OptimiseForPlacement = false;
            }
            // Delays are kept only when room-mode optimisation is on, one entry per side that has
            // them, so the array holds zero, one or two entries and is never null.
            var toaOpts = new List<OptimisationV1.TimeOfFlightOpt>();
            if (optV1.Parameters.OptimiseForRoomModes)
            {
                if (optV0Left.TimeOfFlightDelays != null)
                {
                    toaOpts.Add(new OptimisationV1.TimeOfFlightOpt()
                        {
                            DeviceId = aDeviceIdLeft,
                            InputChannel = 0,
                            Outputs = new TimeOfFlightOutputsV1()
                            {
                                Delays = optV0Left.TimeOfFlightDelays,
                            },
                        });
                }
                if (optV0Right.TimeOfFlightDelays != null)
                {
                    toaOpts.Add(new OptimisationV1.TimeOfFlightOpt()
                        {
                            DeviceId = aDeviceIdRight,
                            InputChannel = 0,
                            Outputs = new TimeOfFlightOutputsV1()
                            {
                                Delays = optV0Right.TimeOfFlightDelays,
                            },
                        });
                }
            }
            optV1.TimeOfFlightOptimisations = toaOpts.ToArray();
            return optV1;
        }
        
        public OptimisationV1 Create(string aOptimisationXml)
        {
            // Format 1 XML needs no conversion and is deserialised as it is.
            return Serialiser.Deserialise<OptimisationV1>(aOptimisationXml);
        }

        #endregion
    }
}
