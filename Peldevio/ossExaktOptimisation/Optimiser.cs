using System;
using System.Collections.Generic;
using System.Linq;

using Peldevio.ossExaktEngine;
using Peldevio.ossExaktXml;
using FilterBell = Peldevio.ossExaktXml.FilterBell;


namespace Peldevio.ossExaktOptimisation
{
    public class Optimiser
    {
        public class SpeakerDelayInfo
        {
            public SpeakerDelayInfo(ISpeakerXform aXform, string aMetricsXml, Dictionary<uint, double> aFilterDelays)
            {
                Xform = aXform;
                MetricsXml = aMetricsXml;
                FilterDelays = aFilterDelays;
            }

            public ISpeakerXform Xform { get; private set; }
            public string MetricsXml { get; private set; }
            public Dictionary<uint, double> FilterDelays { get; private set; }
        };

        public RoomModeOutputsV1 OptimiseRoomModes(Vector aRoomDimensions,
            SurfaceAbsorption aSurfaceAbsorptionX1, SurfaceAbsorption aSurfaceAbsorptionX2,
            SurfaceAbsorption aSurfaceAbsorptionY1, SurfaceAbsorption aSurfaceAbsorptionY2,
            SurfaceAbsorption aSurfaceAbsorptionZ1, SurfaceAbsorption aSurfaceAbsorptionZ2,
            Vector aListeningPosition,
            IEnumerable<IRoomModeSources> aSources)
        {
            IEnumerable<RoomPressureSource> allSources = aSources.SelectMany((s, i) => s.Sources);

            RoomPressureReceiver receiver = new RoomPressureReceiver(
                    aListeningPosition.X,
                    aListeningPosition.Y,
                    aListeningPosition.Z);

            OptimiserRoomModes optimiser = new OptimiserRoomModes(
                aRoomDimensions.X,
                aRoomDimensions.Y,
                aRoomDimensions.Z,
                aSurfaceAbsorptionX1,
                aSurfaceAbsorptionX2,
                aSurfaceAbsorptionY1,
                aSurfaceAbsorptionY2,
                aSurfaceAbsorptionZ1,
                aSurfaceAbsorptionZ2,
                allSources.ToArray(),
                receiver);

            return new RoomModeOutputsV1()
            {
                RoomModes = optimiser.Modes.Select(m => new RoomModeOutputsV1.RoomMode()
                {
                    Filter = new FilterBell()
                    {
                        FrequencyHz = m.Filter.Frequency,
                        Q = m.Filter.Q,
                        GainDb = m.Filter.GainDB
                    },
                    Order = m.Order
                }).ToArray()
            };
        }

        public BoundaryOutputsV1 OptimiseBoundary(Vector aRoomDimensions, Vector aIdealPosition, Vector aFinalPosition)
        {
            double idealSpeakerToRearWall = aIdealPosition.X;
            double finalSpeakerToRearWall = aFinalPosition.X;

            // if the position is close to a wall then measurements are only made to that wall and the mode towards the centre
            if (aIdealPosition.X > aRoomDimensions.X * 0.5)
            {
                idealSpeakerToRearWall = aRoomDimensions.X - aIdealPosition.X;
                finalSpeakerToRearWall = aRoomDimensions.X - aFinalPosition.X;
            }

            double idealSpeakerToSideWall = aIdealPosition.Y;
            double finalSpeakerToSideWall = aFinalPosition.Y;

            // if the position is close to a wall then measurements are only made to that wall and the mode towards the centre
            if (aIdealPosition.Y > aRoomDimensions.Y * 0.5)
            {
                idealSpeakerToSideWall = aRoomDimensions.Y - aIdealPosition.Y;
                finalSpeakerToSideWall = aRoomDimensions.Y - aFinalPosition.Y;
            }

            OptimiserBoundary optimiser = new OptimiserBoundary(
                idealSpeakerToRearWall,
                idealSpeakerToSideWall,
                finalSpeakerToRearWall,
                finalSpeakerToSideWall);

            return new BoundaryOutputsV1()
            {
                Filter = optimiser.Filter != null ?
                    new FilterBell
                    {
                        FrequencyHz = optimiser.Filter.Frequency,
                        Q = optimiser.Filter.Q,
                        GainDb = optimiser.Filter.GainDB
                    } : null
            };
        }

        public TimeOfFlightOutputsV1 OptimiseTimeOfFlight(ISpeakerXform aSpeakerXform,
                Vector aListeningPosition,
                string aSpeakerMetricsXml)
        {
            SpeakerMetricsV1 speakerMetrics = Serialiser.Deserialise<SpeakerMetricsV1>(aSpeakerMetricsXml);

            // calc the distances from each drive unit to the listening position and figure out the tofs
            List<Delay> delays = new List<Delay>();
            foreach (SpeakerMetricsV1.DriveUnit driveUnit in speakerMetrics.DriveUnits)
            {
                Vector speakerPosition = aSpeakerXform.Xform(driveUnit.Position);
                double xDiff = speakerPosition.X - aListeningPosition.X;
                double yDiff = speakerPosition.Y - aListeningPosition.Y;
                double zDiff = speakerPosition.Z - aListeningPosition.Z;
                delays.Add(new Delay()
                {
                    DriveUnit = driveUnit.Name,
                    Microseconds = Math.Sqrt(xDiff * xDiff + yDiff * yDiff + zDiff * zDiff) / RoomConstants.SpeedOfSound
                });
            }

            // find the furthest driver from the listening position
            double max = delays.Max(d => d.Microseconds);

            // the furthest has a tofs of 0 and all other delays are relative to that
            delays.ForEach(d => { d.Microseconds = Math.Abs(d.Microseconds - max)*1000000; });

            return new TimeOfFlightOutputsV1
            {
                Delays = delays.ToArray()
            };
        }

        public IEnumerable<Dictionary<uint, double>> OptimiseSpeakerDelay(
            IEnumerable<SpeakerDelayInfo> aSpeakers,
            Vector aListeningPosition)
        {
            if (aSpeakers.Count() == 0) return new Dictionary<uint, double>[0];

            // calculate the tofs to the drive unit closest to the listening position for each speaker
            var spkrTofs = aSpeakers.Select(s =>
                {
                    // find the drive unit closest to the listening position
                    TimeOfFlightOutputsV1 tof = OptimiseTimeOfFlight(s.Xform, aListeningPosition, s.MetricsXml);
                    Delay closeDelay = tof.Delays.First(d => d.Microseconds == 0);
                    SpeakerMetricsV1 speakerMetrics = Serialiser.Deserialise<SpeakerMetricsV1>(s.MetricsXml);
                    SpeakerMetricsV1.DriveUnit close = speakerMetrics.DriveUnits.First(d => d.Name == closeDelay.DriveUnit);
                    // calc the distance from the listening position to the drive unit
                    Vector closestPosition = s.Xform.Xform(close.Position);
                    double xDiff = closestPosition.X - aListeningPosition.X;
                    double yDiff = closestPosition.Y - aListeningPosition.Y;
                    double zDiff = closestPosition.Z - aListeningPosition.Z;
                    return 1000000*Math.Sqrt(xDiff * xDiff + yDiff * yDiff + zDiff * zDiff) / RoomConstants.SpeedOfSound;
                });

            // Get all the sample rates used by all the speakers and put them in ascending order
            var sampleRates = aSpeakers.SelectMany(s => s.FilterDelays.Keys).Distinct().OrderBy(sr => sr);


            // for each sample rate find out the delay for each speaker
            // a sample rate may not be used by all speakers
            // so the speaker may not have a delay for that sample rate
            Dictionary<uint, IEnumerable<double>> delays = new Dictionary<uint, IEnumerable<double>>();

            foreach (uint sampleRate in sampleRates)
            {
                var allDelays = aSpeakers.Select((s, i) =>
                {
                    // speaker delay = delay for closest driver from filters + tof to closest driver 
                    double filterDelay = spkrTofs.ElementAt(i);

                    if (s.FilterDelays.ContainsKey(sampleRate))
                    {
                        filterDelay += s.FilterDelays[sampleRate];
                    }

                    return filterDelay;
                });

                // The total delay is the speaker delay  offset by the largest delay
                double maxTof = allDelays.Max();

                delays.Add(sampleRate, allDelays.Select(tof => Math.Abs(maxTof - tof)).ToArray());
            }

            // take the dictionary of sample rates to delays and turn into a sequence of dictionaries
            // indexed by position in the sequence
            return aSpeakers.Select((s, i) =>
            {
                Dictionary<uint, double> speakerDelays = new Dictionary<uint, double>();
                foreach (uint sampleRate in delays.Keys)
                {
                    speakerDelays.Add(sampleRate, delays[sampleRate].ElementAt(i));
                }
                return speakerDelays;
            }).ToArray();
        }
    }
}
