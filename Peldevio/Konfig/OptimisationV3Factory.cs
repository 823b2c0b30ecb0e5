/*
 * Upgrades a version 2 optimisation record to version 3, the next link after the v2 factory in the
 * migration chain. Most values are copied across, with vectors passed through ToVectorNullable,
 * surfaces and features rebuilt field by field, and speaker channels translated from the device
 * enum to the user-facing enum. Input channels are renamed to speaker indices, and an empty
 * speaker delay list is added.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class OptimisationV3Factory : OptimisationVnFactory<OptimisationV3,OptimisationV2>
    {
        /// <summary>
        /// Version 3 with a v2 factory behind it, so creating from older XML runs the v2 migration
        /// first and then this one.
        /// </summary>
        public OptimisationV3Factory()
            : base(3, new OptimisationV2Factory())
        {}

        /// <summary>
        /// Precondition: Parameters, its Surfaces and Speakers, each surface's Features,
        /// BoundaryOptimisation and TimeOfFlightOptimisations must all be non-null, since Select is
        /// called on them directly.
        /// </summary>
        protected override OptimisationV3 Migrate(OptimisationV2 aOptimisationPrev)
        {
            var optV3 = new OptimisationV3();
            // Enabled and the bass, treble and custom filters are assigned directly rather than
            // rebuilt.
            optV3.Enabled = aOptimisationPrev.Enabled;
            optV3.BassFilter = aOptimisationPrev.BassFilter;
            optV3.TrebleFilter = aOptimisationPrev.TrebleFilter;
            optV3.CustomFilters = aOptimisationPrev.CustomFilters;
            // Unlike Speakers, AdditionalSubwoofers is checked and stays null when v2 had none;
            // otherwise each subwoofer is copied with the same manufacturer and model renaming as
            // the speakers.
            optV3.Parameters = new OptimisationV3.RoomParameters()
            {
                RoomDimensions = aOptimisationPrev.Parameters.RoomDimensions.ToVectorNullable(),
                Surfaces = aOptimisationPrev.Parameters.Surfaces.Select(s => new OptimisationV3.Surface()
                        {
                            Name = s.Name,
                            Type = s.Type,
                            ConstructionType = s.ConstructionType,
                            Features = s.Features.Select(f => new OptimisationV3.Feature()
                                    {
                                        Type = f.Type,
                                        Width = f.Width,
                                        Height = f.Height,
                                    }).ToArray(),
                        }).ToArray(),
                ListeningPosition = aOptimisationPrev.Parameters.ListeningPosition.ToVectorNullable(),
                Speakers = aOptimisationPrev.Parameters.Speakers.Select(s =>
                        {
                            EUserChannel channel;
                            // Only the two front channels have a user-facing equivalent; any other
                            // value maps to Off, so such a speaker keeps its positions but is
                            // marked Off.
                            switch (s.Channel)
                            {
                                case EExaktChannel.FrontLeft:
                                    channel = EUserChannel.FrontLeft;
                                    break;
                                case EExaktChannel.FrontRight:
                                    channel = EUserChannel.FrontRight;
                                    break;
                                default:
                                    channel = EUserChannel.Off;
                                    break;
                            }
                            // InputChannel becomes Index, SpeakerManufacturer becomes
                            // ManufacturerId and SpeakerType becomes ModelId, and positions go
                            // through ToVectorNullable like the room vectors.
                            return new OptimisationV3.Speaker()
                            {
                                DeviceId = s.DeviceId,
                                Index = s.InputChannel,
                                Channel = channel,
                                ManufacturerId = s.SpeakerManufacturer,
                                ModelId = s.SpeakerType,
                                SpaceType = s.SpaceType,
                                FinalEnabled = s.FinalEnabled,
                                IdealPosition = s.IdealPosition.ToVectorNullable(),
                                FinalPosition = s.FinalPosition.ToVectorNullable(),
                            };
                        }).ToArray(),
                AdditionalSubwoofers = aOptimisationPrev.Parameters.AdditionalSubwoofers != null ? (
                    aOptimisationPrev.Parameters.AdditionalSubwoofers.Select(s => new OptimisationV3.AdditionalSubwoofer()
                            {
                                ManufacturerId = s.SpeakerManufacturer,
                                ModelId = s.SpeakerType,
                                Position = s.Position.ToVectorNullable(),
                            }).ToArray()
                ) : null,
            };
            // Room mode results follow the same null rule as in the v2 migration.
            optV3.RoomModeOptimisation = aOptimisationPrev.RoomModeOptimisation != null ? (
                new OptimisationV3.RoomModeOpt()
                {
                    Outputs = aOptimisationPrev.RoomModeOptimisation.Outputs,
                    AdjustedFilters = aOptimisationPrev.RoomModeOptimisation.AdjustedFilters,
                }
            ) : null;
            // InputChannel is renamed SpeakerIndex here and for time-of-flight results below;
            // array length and order are kept.
            optV3.BoundaryOptimisation = aOptimisationPrev.BoundaryOptimisation.Select(b =>
                    new OptimisationV3.BoundaryOpt()
                    {
                        DeviceId = b.DeviceId,
                        SpeakerIndex = b.InputChannel,
                        Outputs = b.Outputs,
                    }).ToArray();
            optV3.TimeOfFlightOptimisations = aOptimisationPrev.TimeOfFlightOptimisations.Select(t =>
                    new OptimisationV3.TimeOfFlightOpt()
                    {
                        DeviceId = t.DeviceId,
                        SpeakerIndex = t.InputChannel,
                        Outputs = t.Outputs,
                    }).ToArray();
            // no corresponding field in the prev version
            optV3.SpeakerDelayOptimisations = new OptimisationV3.SpeakerDelayOpt[0];
            return optV3;
        }
    }
}
