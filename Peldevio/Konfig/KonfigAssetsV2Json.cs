/*
 * Binds the manifest JSON with Newtonsoft.Json. Each JsonProperty names the camelCase key its
 * property is read from, and each nested class describes one entry of an array. The top-level
 * arrays are what AssetManager projects into its info objects. Paths inside the entries are
 * archive entry names, resolved against the same zip that holds the manifest.
 */
using System;
using Newtonsoft.Json;

namespace Peldevio.Konfig
{
    public class KonfigAssetsV2Json
    {
        public class ProductVariantInfoJson
        {
            /// <summary>
            /// An array rather than a single string; AssetManager hands it to ProductVariantInfo
            /// and builds a Pcas from it on each product lookup.
            /// </summary>
            [JsonProperty("id")]
            public string[] Id
            {
                get;
                set;
            }

            [JsonProperty("name")]
            public string Name
            {
                get;
                set;
            }

            /// <summary>
            /// Archive entry name of the image; AssetManager prefixes it with
            /// 'assetmanager/konfig/' and copies the entry into the image cache.
            /// </summary>
            [JsonProperty("imageUri")]
            public string ImageUri
            {
                get;
                set;
            }
        }

        public class ConnectionInfoJson
        {
            [JsonProperty("pcas")]
            public string Pcas
            {
                get;
                set;
            }

            /// <summary>
            /// A JSON number here, while the system variant channels below are a string that is
            /// parsed later with UInt32.Parse.
            /// </summary>
            [JsonProperty("channels")]
            public UInt32 Channels
            {
                get;
                set;
            }

            [JsonProperty("speakerManufacturerId")]
            public string SpeakerManufacturerId
            {
                get;
                set;
            }

            [JsonProperty("speakerModelId")]
            public string SpeakerModelId
            {
                get;
                set;
            }

            [JsonProperty("streamId")]
            public string StreamId
            {
                get;
                set;
            }

            [JsonProperty("imageUri")]
            public string ImageUri
            {
                get;
                set;
            }

            /// <summary>
            /// The JSON key 'template' holds an archive entry name, not template text; AssetManager
            /// looks it up with GetEntry and stores the entry's text.
            /// </summary>
            [JsonProperty("template")]
            public string TemplateUri
            {
                get;
                set;
            }
        }

        /// <summary>
        /// ManufacturerId and ModelId together form the SpeakerTypeId that speaker lookups match
        /// on.
        /// </summary>
        public class SpeakerVariantInfoJson
        {
            [JsonProperty("manufacturerId")]
            public string ManufacturerId
            {
                get;
                set;
            }

            [JsonProperty("modelId")]
            public string ModelId
            {
                get;
                set;
            }

            [JsonProperty("name")]
            public string Name
            {
                get;
                set;
            }

            [JsonProperty("imageUri")]
            public string ImageUri
            {
                get;
                set;
            }
        }

        public class SystemVariantInfoJson
        {
            [JsonProperty("pcas")]
            public string Pcas
            {
                get;
                set;
            }

            [JsonProperty("speakerManufacturerId")]
            public string SpeakerManufacturerId
            {
                get;
                set;
            }

            [JsonProperty("speakerModelId")]
            public string SpeakerModelId
            {
                get;
                set;
            }

            /// <summary>
            /// Kept as a string; a value that is not an unsigned 32-bit number makes the
            /// AssetManager constructor throw.
            /// </summary>
            [JsonProperty("channels")]
            public string Channels
            {
                get;
                set;
            }

            [JsonProperty("streamId")]
            public string StreamId
            {
                get;
                set;
            }

            /// <summary>
            /// Archive entry name that AssetManager prefixes and copies into the image cache like
            /// an image.
            /// </summary>
            [JsonProperty("connectionUri")]
            public string ConnectionUri
            {
                get;
                set;
            }
        }

        public class ManufacturerInfoJson
        {
            [JsonProperty("id")]
            public string Id
            {
                get;
                set;
            }

            [JsonProperty("name")]
            public string Name
            {
                get;
                set;
            }

            [JsonProperty("imageUri")]
            public string ImageUri
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Uri names an archive entry whose text becomes the design for the speaker type given by
        /// the two ids.
        /// </summary>
        public class PhysicalSpeakerDesignInfoJson
        {
            [JsonProperty("manufacturerId")]
            public string ManufacturerId
            {
                get;
                set;
            }

            [JsonProperty("modelId")]
            public string ModelId
            {
                get;
                set;
            }

            [JsonProperty("uri")]
            public string Uri
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Used by both the surface construction and the surface feature arrays; all five fields
        /// are passed to SurfaceInfo as read.
        /// </summary>
        public class SurfaceInfoJson
        {
            [JsonProperty("name")]
            public string Name
            {
                get;
                set;
            }

            [JsonProperty("description")]
            public string Description
            {
                get;
                set;
            }

            [JsonProperty("type")]
            public string Type
            {
                get;
                set;
            }

            [JsonProperty("surfaceType")]
            public string SurfaceType
            {
                get;
                set;
            }

            /// <summary>
            /// A double; no range check is made on it here or in AssetManager.
            /// </summary>
            [JsonProperty("absorption")]
            public double Absorption
            {
                get;
                set;
            }
        }

        /// <summary>
        /// Newtonsoft leaves a property null when its key is missing, and AssetManager projects
        /// every one of these arrays with Select. Each key must therefore be present in the
        /// manifest, even if only as an empty array.
        /// </summary>
        [JsonProperty("productVariantInfo")]
        public ProductVariantInfoJson[] ProductVariantInfo
        {
            get;
            set;
        }

        [JsonProperty("connectionInfo")]
        public ConnectionInfoJson[] ConnectionInfo
        {
            get;
            set;
        }

        [JsonProperty("speakerVariantInfo")]
        public SpeakerVariantInfoJson[] SpeakerVariantInfo
        {
            get;
            set;
        }

        [JsonProperty("systemVariantInfo")]
        public SystemVariantInfoJson[] SystemVariantInfo
        {
            get;
            set;
        }

        [JsonProperty("manufacturerInfo")]
        public ManufacturerInfoJson[] ManufacturerInfo
        {
            get;
            set;
        }

        [JsonProperty("physicalSpeakerDesignInfo")]
        public PhysicalSpeakerDesignInfoJson[] PhysicalSpeakerDesignInfo
        {
            get;
            set;
        }

        [JsonProperty("surfaceConstructionInfo")]
        public SurfaceInfoJson[] SurfaceConstructionInfo
        {
            get;
            set;
        }

        [JsonProperty("surfaceFeatureInfo")]
        public SurfaceInfoJson[] SurfaceFeatureInfo
        {
            get;
            set;
        }
    }
}
