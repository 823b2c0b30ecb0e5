/*
 * Runs the room optimiser over a set of speakers and returns room-mode filters, boundary results,
 * time-of-flight results and speaker delays for each sample rate. CalculateFilters first pairs
 * each optimiser speaker with its parameter entry and physical design. It builds a transform from
 * the ideal position and, when enabled, one from the final position. That deferred sequence is
 * enumerated separately by each stage, so the lookups and transforms are rebuilt every time.
 * Surface absorption comes from the injected surface-type source, and speaker design XML comes
 * from the firmware cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldevio.ossExaktOptimisation;
using Peldevio.ossExaktXml;


namespace Peldevio.Konfig
{

    public class OptimisationCalculator
    {
        /// <summary>
        /// Output of CalculateFilters. Each array holds one entry per speaker that qualifies for
        /// that stage, so the arrays can differ in length.
        /// </summary>
        public class Result
        {
            public OptimisationV4.RoomModeOpt RoomModeOptimisation { get; set; }
            public OptimisationV4.BoundaryOpt[] BoundaryOptimisation { get; set; }
            public OptimisationV4.TimeOfFlightOpt[] TimeOfFlightOptimisations { get; set; }
            public OptimisationV4.SpeakerDelayOpt[] SpeakerDelayOptimisations { get; set; }
        }

        public OptimisationCalculator(SpaceConfigurator aSpaceConfigurator, OptimisationSurfaceTypes aSurfaceTypes, IExaktFirmwareCache aCache)
        {
            iSpaceConfigurator = aSpaceConfigurator;
            iSurfaceTypes = aSurfaceTypes;
            iCache = aCache;
        }

        public Result CalculateFilters(OptimisationV4.RoomParameters aParameters, IEnumerable<IExaktOptimiserSpeaker> aSpeakers)
        {
            Result ret = new Result();

            // Select is deferred, so this body runs again on every enumeration below. Each run
            // repeats the Single lookups and the metrics deserialisation inside SpeakerXform.
            var allSpeakerData =
                aSpeakers.Select(s =>
                {
                    // Single throws if no parameter entry matches the speaker's device and index,
                    // or if more than one does. The design lookup by manufacturer and model
                    // follows the same rule.
                    OptimisationV4.Speaker speakerParams = aParameters.Speakers.Single(p => p.DeviceId == s.DeviceId && p.Index == s.Index);
                    IPhysicalSpeakerDesign design = iSpaceConfigurator.AllPhysicalSpeakerDesigns.Single(p => p.SpeakerTypeId.ManufacturerId == speakerParams.ManufacturerId && p.SpeakerTypeId.ModelId == speakerParams.ModelId);

                    SpeakerXform idealXform = new SpeakerXform(speakerParams.IdealPosition, s.Channel, design.Xml, aParameters.RoomDimensions);
                    // finalXform stays null unless FinalEnabled is set. actualXform is the
                    // transform the later stages use for position.
                    SpeakerXform finalXform = (speakerParams.FinalEnabled) ? new SpeakerXform(speakerParams.FinalPosition, s.Channel, design.Xml, aParameters.RoomDimensions) : null;
                    SpeakerXform actualXform = speakerParams.FinalEnabled ? finalXform : idealXform;

                    return new { speaker = speakerParams, exaktOptimiserSpeaker = s, idealXform = idealXform, finalXform = finalXform, actualXform = actualXform, metricsXml = design.Xml };
                });

            Peldevio.ossExaktOptimisation.Optimiser optimiser = new Peldevio.ossExaktOptimisation.Optimiser();

            // Room mode optimisation
            IEnumerable<IRoomModeSources> roomModesSpeakers = allSpeakerData.Select(s =>
            {
                // Speakers whose design XML is found in the cache get the Exakt source model. The
                // rest get a flat source built only from the metrics XML.
                string speakerXml = s.exaktOptimiserSpeaker.DesignXml(iCache);
                if (string.IsNullOrEmpty(speakerXml))
                {
                    return new Peldevio.ossExaktOptimisation.RoomModeSourcesFlat(s.actualXform, s.metricsXml) as IRoomModeSources;
                }
                else
                {
                    return new Peldevio.ossExaktOptimisation.RoomModeSourcesExakt(s.actualXform, speakerXml, s.metricsXml) as IRoomModeSources;
                }
            });

            // Add subwoofers
            roomModesSpeakers = roomModesSpeakers.Concat(aParameters.AdditionalSubwoofers.Select(sub =>
            {
                // Additional subwoofers become mono flat sources at their given position, with no
                // mirroring across the room width.
                IPhysicalSpeakerDesign design = iSpaceConfigurator.AllPhysicalSpeakerDesigns.Single(p => p.SpeakerTypeId.ManufacturerId == sub.ManufacturerId && p.SpeakerTypeId.ModelId == sub.ModelId);
                return new Peldevio.ossExaktOptimisation.RoomModeSourcesFlat(new SpeakerXform1pt(sub.Position, design.SpeakerMetrics, EUserChannel.Mono), design.Xml) as IRoomModeSources;
            }));

            // Add throws on a duplicate surface name. The call below throws KeyNotFoundException
            // unless all six named surfaces are present.
            Dictionary<string, SurfaceAbsorption> absorption = new Dictionary<string, SurfaceAbsorption>();
            foreach (var surface in aParameters.Surfaces)
            {
                absorption.Add(surface.Name, iSurfaceTypes.GetSurfaceAbsorption(surface));
            }

            RoomModeOutputsV1 roomModeOuts = optimiser.OptimiseRoomModes(aParameters.RoomDimensions.ToVector(), absorption["Front Wall"], absorption["Rear Wall"], absorption["Left Wall"], absorption["Right Wall"], absorption["Floor"], absorption["Ceiling"], aParameters.ListeningPosition.ToVector(), roomModesSpeakers);

            // AdjustedFilters starts as the filter of each room mode, in the optimiser's output
            // order.
            ret.RoomModeOptimisation = new OptimisationV4.RoomModeOpt
            {
                Outputs = roomModeOuts,
                AdjustedFilters = roomModeOuts.RoomModes.Select(rm => rm.Filter).ToArray()
            };

            // Boundary optimisation
            ret.BoundaryOptimisation = allSpeakerData.Where(s => s.speaker.FinalEnabled).Select(s =>
            {
                // Only final-enabled speakers reach this point, so finalXform is not null.
                // Transforming the zero vector gives the world position of the speaker's origin
                // under each placement.
                Vector idealWorldPosition = s.idealXform.Xform(new Vector());
                Vector finalWorldPosition = s.finalXform.Xform(new Vector());

                BoundaryOutputsV1 outs = optimiser.OptimiseBoundary(aParameters.RoomDimensions.ToVector(), idealWorldPosition, finalWorldPosition);

                return new OptimisationV4.BoundaryOpt
                {
                    DeviceId = s.speaker.DeviceId,
                    SpeakerIndex = s.speaker.Index,
                    Outputs = outs
                };
            }).ToArray();

            // TOF optimisation
            ret.TimeOfFlightOptimisations = allSpeakerData.Where(s => s.exaktOptimiserSpeaker.SupportsTimeOfFlight).Select(s =>
            {
                // Flight time is taken from the actual position, final or ideal, to the listening
                // position.
                TimeOfFlightOutputsV1 outs = optimiser.OptimiseTimeOfFlight(s.actualXform, aParameters.ListeningPosition.ToVector(), s.metricsXml);

                return new OptimisationV4.TimeOfFlightOpt
                {
                    DeviceId = s.speaker.DeviceId,
                    SpeakerIndex = s.speaker.Index,
                    Outputs = outs,
                };
            }).ToArray();

            // Speaker delay optimisation
            var speakerDelayInfo = allSpeakerData.Where(s => s.exaktOptimiserSpeaker.SupportsSpeakerDelay).Select(s
                => new Optimiser.SpeakerDelayInfo(s.actualXform, s.metricsXml, s.exaktOptimiserSpeaker.FilterDelays));

            var speakerDelays = optimiser.OptimiseSpeakerDelay(speakerDelayInfo, aParameters.ListeningPosition.ToVector());

            // The same Where filter is repeated so that index i matches the optimiser's
            // per-speaker result.
            ret.SpeakerDelayOptimisations = allSpeakerData.Where(s => s.exaktOptimiserSpeaker.SupportsSpeakerDelay).Select((s, i) =>
            {
                // access the element at index i because we are iterating through the same collection as optimiser.OptimiseSpeakerDelay
                var delays = speakerDelays.ElementAt(i);

                // Produces one SpeakerDelay per sample-rate key in the map, holding that rate's
                // delay.
                var dataStoreDelays = delays.Keys.Select(sampleRate => new OptimisationV4.SpeakerDelayOpt.SpeakerDelay
                {
                    SampleRate = sampleRate,
                    Microseconds = delays[sampleRate]
                });

                return new OptimisationV4.SpeakerDelayOpt()
                {
                    DeviceId = s.speaker.DeviceId,
                    SpeakerIndex = s.speaker.Index,
                    Delays = dataStoreDelays.ToArray()
                };


            }).ToArray();

            return ret;
        }

        /// <summary>
        /// Set once in the constructor and only read afterwards.
        /// </summary>
        private SpaceConfigurator iSpaceConfigurator;
        private OptimisationSurfaceTypes iSurfaceTypes;
        private IExaktFirmwareCache iCache;
    }
}
