/*
 * Turns a speaker's metrics XML into point sources for the room-mode optimiser.
 * RoomModeSourcesMetrics deserialises the metrics once. Each read of Sources then moves every
 * flagged drive unit and every port into room coordinates through the speaker transform and pairs
 * it with a filter. Subclasses supply the drive-unit filter: RoomModeSourcesExakt builds it from
 * the matching drive unit in a deserialised speaker design, while RoomModeSourcesFlat uses
 * FilterGain(0). Port filters come from each port's own filter list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Peldevio.ossExaktEngine;
using Peldevio.ossExaktXml;
using IFilter = Peldevio.ossExaktEngine.IFilter;

namespace Peldevio.ossExaktOptimisation
{
    public abstract class RoomModeSourcesMetrics : IRoomModeSources
    {
        private ISpeakerXform iSpeakerXform;
        private SpeakerMetricsV1 iSpeakerMetrics;

        public RoomModeSourcesMetrics(ISpeakerXform aSpeakerXform, string aSpeakerMetrics)
        {
            iSpeakerXform = aSpeakerXform;
            iSpeakerMetrics = Serialiser.Deserialise<SpeakerMetricsV1>(aSpeakerMetrics);
        }

        /// <summary>
        /// Called once per flagged drive unit on every read of Sources, so these filters are
        /// rebuilt each time.
        /// </summary>
        protected abstract IFilter CreateFilter(SpeakerMetricsV1.DriveUnit aMetricsDriveUnit);

        public IEnumerable<RoomPressureSource> Sources
        {
            get
            {
                // Each read builds a new list with new RoomPressureSource objects.
                List<RoomPressureSource> sources = new List<RoomPressureSource>();

                // Add the drive units, only those included in the speaker metrics, are included in the room mode sources
                sources.AddRange(iSpeakerMetrics.DriveUnits.Where(d => d.RoomModeSource).Select(d =>
                {
                    IFilter filter = CreateFilter(d);
                    Vector xformedPosition = iSpeakerXform.Xform(d.Position);
                    return new RoomPressureSource(xformedPosition.X, xformedPosition.Y, xformedPosition.Z, filter);
                }));

                // add the ports, only include if there are ports
                if (iSpeakerMetrics.Ports != null)
                {
                    // When the metrics have no port list, only drive units are returned.
                    FilterFactory factory = new FilterFactory();
                    sources.AddRange(iSpeakerMetrics.Ports.Select(p =>
                    {
                        Vector xformedPosition = iSpeakerXform.Xform(p.Position);
                        return new RoomPressureSource(xformedPosition.X, xformedPosition.Y, xformedPosition.Z, factory.Create(p.Filters.Filters));
                    }));
                }

                return sources;
            }
        }
    }

    public class RoomModeSourcesExakt : RoomModeSourcesMetrics
    {
        private SpeakerDesignV2 iSpeakerDesign;

        public RoomModeSourcesExakt(ISpeakerXform aSpeakerXform, string aSpeakerDesign, string aSpeakerMetrics)
            : base(aSpeakerXform, aSpeakerMetrics)
        {
            iSpeakerDesign = Serialiser.Deserialise<SpeakerDesignV2>(aSpeakerDesign);
        }

        /// <summary>
        /// The lookup uses the first speaker in the design's crossover. SingleOrDefault throws if
        /// two design drive units share the searched name.
        /// </summary>
        protected override IFilter CreateFilter(SpeakerMetricsV1.DriveUnit aMetricsDriveUnit)
        {
            // found a match by name for the metric drive unit
            SpeakerDesignV2.DriveUnit design = iSpeakerDesign.Crossover.Design.Speakers.First().DriveUnits
                .SingleOrDefault(d2 => d2.Name == aMetricsDriveUnit.Name);

            // if not found, and the metric has an alias, then try that
            if (design == null && aMetricsDriveUnit.Alias != null)
            {
                design = iSpeakerDesign.Crossover.Design.Speakers.First().DriveUnits
                    .SingleOrDefault(d2 => d2.Name == aMetricsDriveUnit.Alias);
            }

            // A drive unit with no design match by name or alias aborts the read of Sources.
            if (design == null) throw new InvalidOperationException();

            FilterFactory factory = new FilterFactory();
            // Roll-on, roll-off and then every EQ section of the design are added to one
            // collection in that order.
            FilterCollection filter = new FilterCollection();
            filter.Add(factory.CreateRollOn(design));
            filter.Add(factory.CreateRollOff(design));
            filter.Add(design.Eq.Select(sos => factory.CreateEqFilter(sos)));
            return filter;
        }
    }

    // Sources of a speaker with no design xml: its drive units radiate flat
    public class RoomModeSourcesFlat : RoomModeSourcesMetrics
    {
        public RoomModeSourcesFlat(ISpeakerXform aSpeakerXform, string aSpeakerMetrics)
            : base(aSpeakerXform, aSpeakerMetrics)
        {
        }

        protected override IFilter CreateFilter(SpeakerMetricsV1.DriveUnit aMetricsDriveUnit)
        {
            return new Peldevio.ossExaktEngine.FilterGain(0);
        }
    }
}
