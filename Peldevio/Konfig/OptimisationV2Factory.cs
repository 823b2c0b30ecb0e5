/*
 * Converts a version 1 optimisation record into the version 2 shape, one link in a chain of
 * factories that upgrade saved optimisation XML. Room measurements and the listener's position
 * become vectors, the two front speakers are rebuilt from v1's ideal and final placement fields,
 * and fixed default surfaces and custom filters are added because v1 stored none. Left and right
 * boundary results, time-of-flight results, room mode results and the bass and treble filters
 * carry across, and the enabled flag is derived from what v1 contained. The base class calls
 * Migrate only after the v1 factory has produced the record.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class OptimisationV2Factory : OptimisationVnFactory<OptimisationV2,OptimisationV1>
    {
        /// <summary>
        /// Registers as version 2 with a v1 factory behind it, so older XML is loaded by that
        /// factory first and then passed through Migrate.
        /// </summary>
        public OptimisationV2Factory()
            : base(2, new OptimisationV1Factory())
        {}

        protected override OptimisationV2 Migrate(OptimisationV1 aOptimisationPrev)
        {
            var optV2 = new OptimisationV2();
            // Parameters is created even when v1 had none, so Surfaces can be set below without a
            // check; in that case RoomDimensions, ListeningPosition and Speakers stay unset.
            optV2.Parameters = new OptimisationV2.RoomParameters();
            if (aOptimisationPrev.Parameters != null)
            {
                // Axes map as X = length, Y = width and Z = height; e.g. a v1 room of 5 by 4 by
                // 2.5 becomes the vector (5, 4, 2.5).
                optV2.Parameters.RoomDimensions = new Vector()
                    {
                        X = aOptimisationPrev.Parameters.Length,
                        Y = aOptimisationPrev.Parameters.Width,
                        Z = aOptimisationPrev.Parameters.Height,
                    };
                // The listener is measured from the rear wall on X and from the left wall on Y,
                // the same axes the speaker positions use below.
                optV2.Parameters.ListeningPosition = new Vector()
                    {
                        X = aOptimisationPrev.Parameters.ListenerToRearWall,
                        Y = aOptimisationPrev.Parameters.ListenerToLeftWall,
                        Z = 0.92,   // v1 had no notion of height, this is standard seated ear height
                    };
                // Speakers are written only when v1 had room mode optimisation switched on;
                // otherwise an empty array is stored rather than null.
                if (aOptimisationPrev.Parameters.OptimiseForRoomModes)
                {
                    // v1 gave only distances to the rear and side walls, so Z is 0 for both the
                    // ideal and the final speaker positions.
                    var speakerLeft = new OptimisationV2.Speaker()
                        {
                            Channel = EExaktChannel.FrontLeft,
                            IdealPosition = new Vector()
                                {
                                    X = aOptimisationPrev.Parameters.IdealLeftSpeakerToRearWall,
                                    Y = aOptimisationPrev.Parameters.IdealLeftSpeakerToSideWall,
                                    Z = 0,
                                },
                        };
                    // A final placement is carried across only when placement optimisation was on
                    // and a left boundary result exists, because the device id and input channel
                    // come from that result; e.g. placement on but no left result leaves the left
                    // speaker with no device, channel 0, FinalEnabled false and no final position.
                    if (aOptimisationPrev.Parameters.OptimiseForPlacement && aOptimisationPrev.BoundaryOptimisationLeft != null)
                    {
                        speakerLeft.DeviceId = aOptimisationPrev.BoundaryOptimisationLeft.DeviceId;
                        speakerLeft.InputChannel = aOptimisationPrev.BoundaryOptimisationLeft.InputChannel;
                        speakerLeft.FinalEnabled = true;
                        speakerLeft.FinalPosition = new Vector()
                            {
                                X = aOptimisationPrev.Parameters.FinalLeftSpeakerToRearWall,
                                Y = aOptimisationPrev.Parameters.FinalLeftSpeakerToSideWall,
                                Z = 0,
                            };
                    }
                    else
                    {
                        speakerLeft.DeviceId = null;
                        speakerLeft.InputChannel = 0;
                        speakerLeft.FinalEnabled = false;
                        speakerLeft.FinalPosition = null;
                    }
                    var speakerRight = new OptimisationV2.Speaker()
                        {
                            Channel = EExaktChannel.FrontRight,
                            IdealPosition = new Vector()
                                {
                                    X = aOptimisationPrev.Parameters.IdealRightSpeakerToRearWall,
                                    Y = aOptimisationPrev.Parameters.IdealRightSpeakerToSideWall,
                                    Z = 0,
                                },
                        };
                    // Same rule as the left speaker, using the right boundary result and the
                    // right-hand final distances.
                    if (aOptimisationPrev.Parameters.OptimiseForPlacement && aOptimisationPrev.BoundaryOptimisationRight != null)
                    {
                        speakerRight.DeviceId = aOptimisationPrev.BoundaryOptimisationRight.DeviceId;
                        speakerRight.InputChannel = aOptimisationPrev.BoundaryOptimisationRight.InputChannel;
                        speakerRight.FinalEnabled = true;
                        speakerRight.FinalPosition = new Vector()
                            {
                                X = aOptimisationPrev.Parameters.FinalRightSpeakerToRearWall,
                                Y = aOptimisationPrev.Parameters.FinalRightSpeakerToSideWall,
                                Z = 0,
                            };
                    }
                    else
                    {
                        speakerRight.DeviceId = null;
                        speakerRight.InputChannel = 0;
                        speakerRight.FinalEnabled = false;
                        speakerRight.FinalPosition = null;
                    }
                    // The order is fixed as left then right.
                    optV2.Parameters.Speakers = new OptimisationV2.Speaker[] { speakerLeft, speakerRight };
                }
                else
                {
                    optV2.Parameters.Speakers = new OptimisationV2.Speaker[0];
                }
            }
            // v1 made the assumption that we had 4 walls, a floor and a ceiling if we were in 3D;
            // this could not be changed by the user
            optV2.Parameters.Surfaces = new OptimisationV2.Surface[]
            {
                new OptimisationV2.Surface() {
                    // Each surface gets an empty Features array rather than null, which the v3
                    // migration depends on because it calls Select on Features directly.
                    Name = "Front Wall",
                    Type = "wall",
                    ConstructionType = "unknown",
                    Features = new OptimisationV2.Feature[0],
                },
                new OptimisationV2.Surface() {
                    Name = "Rear Wall",
                    Type = "wall",
                    ConstructionType = "unknown",
                    Features = new OptimisationV2.Feature[0],
                },
                new OptimisationV2.Surface() {
                    Name = "Left Wall",
                    Type = "wall",
                    ConstructionType = "unknown",
                    Features = new OptimisationV2.Feature[0],
                },
                new OptimisationV2.Surface() {
                    Name = "Right Wall",
                    Type = "wall",
                    ConstructionType = "unknown",
                    Features = new OptimisationV2.Feature[0],
                },
                new OptimisationV2.Surface() {
                    Name = "Floor",
                    Type = "floor",
                    ConstructionType = "unknown",
                    Features = new OptimisationV2.Feature[0],
                },
                new OptimisationV2.Surface() {
                    Name = "Ceiling",
                    Type = "ceiling",
                    ConstructionType = "unknown",
                    Features = new OptimisationV2.Feature[0],
                },
            };
            // Room mode results are copied into the v2 type field by field, and a missing v1
            // result stays null.
            if (aOptimisationPrev.RoomModeOptimisation != null)
            {
                optV2.RoomModeOptimisation = new OptimisationV2.RoomModeOpt()
                {
                    Outputs = aOptimisationPrev.RoomModeOptimisation.Outputs,
                    AdjustedFilters = aOptimisationPrev.RoomModeOptimisation.AdjustedFilters,
                };
            }
            else
            {
                optV2.RoomModeOptimisation = null;
            }
            // Left and right results are collected in that order and nulls are dropped, so the v2
            // array holds zero, one or two entries; e.g. only a right result gives a single entry
            // with the right device id and channel. Each v1 AdjustedFilter becomes the Filter of a
            // BoundaryOutputsV1.
            var boundaryOpts = new OptimisationV1.BoundaryOpt[] { aOptimisationPrev.BoundaryOptimisationLeft, aOptimisationPrev.BoundaryOptimisationRight };
            optV2.BoundaryOptimisation = boundaryOpts.Where(b => b != null).Select(b => new OptimisationV2.BoundaryOpt()
                        {
                            DeviceId = b.DeviceId,
                            InputChannel = b.InputChannel,
                            Outputs = new BoundaryOutputsV1()
                                {
                                    Filter = b.AdjustedFilter,
                                },
                        }).ToArray();
            // A null v1 list becomes an empty array, so after migration neither this field nor
            // BoundaryOptimisation is null; the v3 migration calls Select on both without a check.
            if (aOptimisationPrev.TimeOfFlightOptimisations != null)
            {
                optV2.TimeOfFlightOptimisations = aOptimisationPrev.TimeOfFlightOptimisations.Select(t =>
                        new OptimisationV2.TimeOfFlightOpt()
                        {
                            DeviceId = t.DeviceId,
                            InputChannel = t.InputChannel,
                            Outputs = t.Outputs,
                        }).ToArray();
            }
            else
            {
                optV2.TimeOfFlightOptimisations = new OptimisationV2.TimeOfFlightOpt[0];
            }
            optV2.BassFilter = aOptimisationPrev.BassFilter;
            optV2.TrebleFilter = aOptimisationPrev.TrebleFilter;
            // Four identical bell filters at 100 Hz, Q 0.5 and 0 dB gain; at 0 dB a bell filter
            // leaves the signal unchanged, so these slots change nothing.
            optV2.CustomFilters = new FilterBell[]
            {
                new FilterBell() {
                    FrequencyHz = 100,
                    GainDb = 0,
                    Q = 0.5,
                },
                new FilterBell() {
                    FrequencyHz = 100,
                    GainDb = 0,
                    Q = 0.5,
                },
                new FilterBell() {
                    FrequencyHz = 100,
                    GainDb = 0,
                    Q = 0.5,
                },
                new FilterBell() {
                    FrequencyHz = 100,
                    GainDb = 0,
                    Q = 0.5,
                },
            };
            // Enabled is true when v1 had parameters or either shelf filter applied a non-zero
            // gain; e.g. no parameters, bass gain 0 and treble gain 3 dB gives true, while no
            // parameters and both filters null gives false.
            if (aOptimisationPrev.Parameters != null ||
                ((aOptimisationPrev.TrebleFilter != null && aOptimisationPrev.TrebleFilter.GainDb != 0) ||
                (aOptimisationPrev.BassFilter != null && aOptimisationPrev.BassFilter.GainDb != 0)))
            {
                optV2.Enabled = true;
            }
            else
            {
                optV2.Enabled = false;
            }
            return optV2;
        }
    }
}
