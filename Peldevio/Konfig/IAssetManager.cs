/*
 * Declares IAssetManager, the lookup that optimisation uses for product, speaker, system and
 * manufacturer information. It also holds the catalogues of speaker designs and surface types, and
 * opens a resource by URI as a Stream. Lookups are keyed by hardware Pcas, speaker type, channel
 * count and stream id.
 */
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using CyreTro.Xapp;
using System.Collections.Generic;
using System.IO;
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktOptimisation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTro.Net.ControlPoint;
using Newtonsoft.Json.Serialization;

namespace Peldevio
{
    namespace Konfig
    {
        /// <summary>
        /// Unset is 0, so a default value means no space type has been chosen.
        /// </summary>
        public enum ESpaceType
        {
            Unset = 0,
            SpaceMeasured,
            PointRecognised,
            PointUnrecognised
        }

        public interface IAssetManager
        {
            ProductVariantInfo GetProductVariant(Pcas aPcas);
            ConnectionInfo GetConnectionInfo(Pcas aPcas, uint aChannels, SpeakerTypeId aSpeakerTypeId, string aStreamId);

            IEnumerable<SpeakerVariantInfo> SpeakerVariants { get; }
            SpeakerVariantInfo GetSpeakerVariant(SpeakerTypeId aSpeakerTypeId);

            SystemVariantInfo GetSystemVariant(Pcas aPcas, SpeakerTypeId aSpeakerTypeId, uint aChannels, string aStreamId);
            ManufacturerInfo GetManufacturerInfo(string aManufacturerId);

            IEnumerable<PhysicalSpeakerDesignInfo> PhysicalSpeakerDesigns { get; }
            IEnumerable<SurfaceInfo> SurfaceConstructions { get; }
            IEnumerable<SurfaceInfo> SurfaceFeatures { get; }

            Stream GetResource(string aUri);
        }
    }
}
