/*
 * Builds the list of speaker designs offered when configuring a space. Measured designs from the
 * asset manager come first, followed by a point-source design for each speaker variant that has no
 * measured design. A single catch-all "other" design is kept apart and appended only in
 * AllPhysicalSpeakerDesigns. Measured designs take their XML and metrics from the asset info,
 * while point designs generate both on demand from their speaker type id.
 */
using System.Collections.Generic;
using System.Linq;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class SpaceConfigurator
    {
        public SpaceConfigurator(IExaktCompatability aExaktCompatibility, IAssetManager aAssetManager)
        {
            var assetPsds = aAssetManager.PhysicalSpeakerDesigns
                .Select(p => new PhysicalSpeakerDesignAssets(p))
                .Cast<IPhysicalSpeakerDesign>().ToArray();
            var variantPsds = aAssetManager.SpeakerVariants
                .Where(p => assetPsds.FirstOrDefault(ap => ap.SpeakerTypeId == p.SpeakerTypeId) == null)
                .Select(p => new PhysicalSpeakerDesignPoint(p.SpeakerTypeId, ESpaceType.PointRecognised))
                .Cast<IPhysicalSpeakerDesign>().ToArray();
            PhysicalSpeakerDesigns = assetPsds.Concat(variantPsds).ToArray();
            OtherPhysicalSpeakerDesign = new PhysicalSpeakerDesignPoint(new SpeakerTypeId("other", "other"), ESpaceType.PointUnrecognised);
            // The "other" design goes last, so PhysicalSpeakerDesigns holds only known types while
            // AllPhysicalSpeakerDesigns has exactly one more entry.
            AllPhysicalSpeakerDesigns = PhysicalSpeakerDesigns.Concat(new[] { OtherPhysicalSpeakerDesign }).ToArray();
        }


        public IEnumerable<IPhysicalSpeakerDesign> PhysicalSpeakerDesigns { get; private set; }
        public IPhysicalSpeakerDesign OtherPhysicalSpeakerDesign { get; private set; }
        public IEnumerable<IPhysicalSpeakerDesign> AllPhysicalSpeakerDesigns { get; private set; }
    }

    public class PhysicalSpeakerDesignAssets : IPhysicalSpeakerDesign
    {
        private PhysicalSpeakerDesignInfo iInfo;

        public PhysicalSpeakerDesignAssets(PhysicalSpeakerDesignInfo aInfo)
        {
            iInfo = aInfo;
            SpaceType = ESpaceType.SpaceMeasured;
        }

        public SpeakerTypeId SpeakerTypeId { get { return iInfo.SpeakerTypeId; } }
        public ESpaceType SpaceType { get; private set; }
        public string Xml { get { return iInfo.Xml; } }
        public SpeakerMetricsV1 SpeakerMetrics { get { return iInfo.SpeakerMetrics; } }
    }

    public class PhysicalSpeakerDesignPoint : IPhysicalSpeakerDesign
    {
        public PhysicalSpeakerDesignPoint(SpeakerTypeId aSpeakerTypeId, ESpaceType aSpaceType)
        {
            SpeakerTypeId = aSpeakerTypeId;
            SpaceType = aSpaceType;
        }

        public SpeakerTypeId SpeakerTypeId { get; private set; }
        public ESpaceType SpaceType { get; private set; }
        /// <summary>
        /// Serialises a metrics object built anew on every read; nothing is cached.
        /// </summary>
        public string Xml { get { return Serialiser.Serialise(SpeakerMetrics); } }

        public SpeakerMetricsV1 SpeakerMetrics
        {
            get
            {
                // Describes the speaker as a single room-mode source at the origin with no ports
                // and zero width, using the type's manufacturer and model ids as its make and
                // model.
                var metrics = new SpeakerMetricsV1();
                metrics.Manufacturer = SpeakerTypeId.ManufacturerId;
                metrics.Model = SpeakerTypeId.ModelId;
                metrics.DriveUnits = new[]
                {
                    new SpeakerMetricsV1.DriveUnit
                    {
                        Name = "PointSource",
                        RoomModeSource = true,
                        Position = new Vector { X = 0, Y = 0, Z = 0 }
                    }
                };
                metrics.Ports = new SpeakerMetricsV1.Port[0];
                metrics.Width = 0;
                metrics.XYMeas = "Approximate position of lowest frequency drive unit";
                metrics.ZMeas = "Approximate position of lowest frequency drive unit";
                return metrics;
            }
        }
    }

}
