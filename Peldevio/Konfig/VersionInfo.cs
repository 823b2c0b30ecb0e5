/*
 * Turns the firmware feed into firmware and variant lookups for a device. VersionInfoReader
 * subscribes to a Feed and parses each update with VersionInfoFeedReader into VersionInfoJson. It
 * clears the firmware cache when replacing earlier data and raises EventChanged. Its VersionInfo
 * property hands out a snapshot pairing the current JSON with the allowed update types.
 * VersionInfo then filters releases by quality, splits them at version 4.50.0, and matches the
 * device's PCA numbers against the feed's product tables to choose a variant and its newest
 * release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;


namespace Peldevio.Konfig
{
    public class VersionInfo
    {
        /// <summary>
        /// Values are separate bits so several qualities can be allowed at once, for example Beta |
        /// Stable is 12.
        /// </summary>
        public enum EUpdateType
        {
            Nightly = 1 << 0,
            Development = 1 << 1,
            Beta = 1 << 2,
            Stable = 1 << 3
        }

        public VersionInfo(VersionInfoJson aJson, EUpdateType aUpdateTypes)
        {
            iJson = aJson;
            iUpdateTypes = aUpdateTypes;
        }

        public Firmware GetFirmware(IEnumerable<string> aPcas)
        {
            if (iJson == null)
            {
                return null;
            }

            // Each release has one quality bit, so it survives only when that bit is set in
            // iUpdateTypes; with Beta | Stable (12) a nightly release (1) gives 1 & 12 = 0 and is
            // dropped.
            var filtered = iJson.Releases.Where(r => (r.Quality() & iUpdateTypes) == r.Quality());
            // Releases below 4.50.0 are offered only to Volkano1 variants, and those at or above
            // it only to Volkano2 variants, compared with SoftwareVersion rather than as text.
            var volkano1firmware = filtered.Where(r => SoftwareVersion.Compare(r.Version, "4.50.0") < 0);
            var volkano2firmware = filtered.Where(r => SoftwareVersion.Compare(r.Version, "4.50.0") >= 0);

            // The Volkano2 match is tried first; when it yields no variant or no release for it,
            // the lookup falls back to the Volkano1 tables and returns null if that also fails.
            var volkano2Variant = GetVolkano2Variant(aPcas);
            if (!string.IsNullOrEmpty(volkano2Variant))
            {
                // Among releases listing the variant, the highest version by
                // SoftwareVersionComparer wins.
                var release = volkano2firmware.Where(r => r.VariantIds.Contains(volkano2Variant)).OrderByDescending(r => r.Version, new SoftwareVersionComparer()).FirstOrDefault();
                if (release != null)
                {
                    return new Firmware(release, volkano2Variant);
                }
            }

            var volkano1Variant = GetVolkano1Variant(aPcas);
            if (!string.IsNullOrEmpty(volkano1Variant))
            {
                var release = volkano1firmware.Where(r => r.VariantIds.Contains(volkano1Variant)).OrderByDescending(r => r.Version, new SoftwareVersionComparer()).FirstOrDefault();
                if (release != null)
                {
                    return new Firmware(release, volkano1Variant);
                }
            }

            return null;
        }

        public string GetDeviceVariant(IEnumerable<string> aPcbNumberList)
        {
            if (iJson == null)
            {
                return string.Empty;
            }

            // A product matches when every one of its PCAs is in the list, and the one with the
            // most PCAs wins; with products {A} and {A, B} and a list {A, B, C}, both match and
            // {A, B} is chosen. A product with no PCAs matches any list but ranks lowest.
            var product = iJson.ProductsV1.Where(p => p.Pcas.Intersect(aPcbNumberList).Count() == p.Pcas.Count()).OrderByDescending(p => p.Pcas.Count()).FirstOrDefault();

            if (product == null)
            {
                return string.Empty;
            }

            return product.VariantId;
        }

        public string GetVolkano1Variant(IEnumerable<string> aPcas)
        {
            if (iJson == null)
            {
                return string.Empty;
            }

            // Uses the same most-specific subset match as GetDeviceVariant over the ProductsV1
            // table.
            var product = iJson.ProductsV1.Where(p => p.Pcas.Intersect(aPcas).Count() == p.Pcas.Count()).OrderByDescending(p => p.Pcas.Count()).FirstOrDefault();

            if (product == null)
            {
                return string.Empty;
            }

            return product.VariantId;
        }

        public string GetVolkano2Variant(IEnumerable<string> aPcas)
        {
            if (iJson == null)
            {
                return string.Empty;
            }

            // Matches a product when exactly one of its PCAs is in the list; SingleOrDefault
            // throws InvalidOperationException if more than one product matches.
            var product = iJson.ProductsV2.SingleOrDefault(p => p.Pcas.Intersect(aPcas).Count() == 1);

            if (product == null)
            {
                return string.Empty;
            }

            return product.VariantId;
        }


        private VersionInfoJson iJson;
        private EUpdateType iUpdateTypes;
    }

    public class VersionInfoReader : IDisposable
    {
        // The environment variable KONFIG_DEVICE_FEED replaces this address.
        public static readonly string kDefaultUpdatesUrl = Environment.GetEnvironmentVariable("KONFIG_DEVICE_FEED") ?? "https://updates.example/VersionInfo/LatestVersionInfoV2.json";

        public VersionInfoReader(uint aUpdateInterval, VersionInfo.EUpdateType aUpdateTypes, IFirmwareCache aCache, ICacheStorage aCacheStorage)
        {
            iLock = new object();
            iCache = aCache;
            iUpdateTypes = aUpdateTypes;
            iFeed = new Feed("productfirmwarefeed", aUpdateInterval, aCacheStorage);
            iFeed.EventChanged += HandleFeedChanged;

        }

        public void Dispose()
        {
            iFeed.Dispose();
            iFeed.EventChanged -= HandleFeedChanged;
        }

        /// <summary>
        /// Each read builds a new VersionInfo under the lock, so a caller keeps a consistent pair
        /// of JSON and update types even if they change later.
        /// </summary>
        public VersionInfo VersionInfo
        {
            get
            {
                lock (iLock)
                {
                    return new VersionInfo(iVersionInfoJson, iUpdateTypes);
                }
            }
        }

        public void SetUri(string aUri)
        {
            iFeed.SetUri(aUri);
        }

        /// <summary>
        /// Raises EventChanged only when the value differs, and only after releasing the lock.
        /// </summary>
        public void SetUpdateTypes(VersionInfo.EUpdateType aUpdateTypes)
        {
            EventHandler handler = null;

            lock (iLock)
            {
                if (aUpdateTypes != iUpdateTypes)
                {
                    iUpdateTypes = aUpdateTypes;
                    handler = EventChanged;
                }
            }

            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public event EventHandler EventChanged;

        /// <summary>
        /// Parses the whole feed before taking the lock; if reading or parsing throws, the error is
        /// logged, the previous JSON stays in place and no event is raised.
        /// </summary>
        private void HandleFeedChanged(object sender, EventArgs e)
        {
            try
            {
                var reader = new VersionInfoFeedReader();

                iFeed.Read(reader);

                lock (iLock)
                {
                    // The cache is cleared only when earlier data is being replaced, so the first
                    // successful load leaves it untouched.
                    if (iVersionInfoJson != null)
                    {
                        UserLog.WriteLine("Version info feed updated - clearing firmware cache");
                        iCache.Clear();
                    }
                    iVersionInfoJson = reader.VersionInfoJson;
                }
            }
            catch (Exception ex)
            {
                UserLog.WriteLine("Error parsing version info feed: " + ex.ToString());
                return;
            }

            EventHandler handler = EventChanged;
            if(handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private object iLock;
        private IFirmwareCache iCache;
        private VersionInfo.EUpdateType iUpdateTypes;
        private Feed iFeed;
        private VersionInfoJson iVersionInfoJson;
    }

    public class VersionInfoFeedReader : IFeedReader
    {
        public VersionInfoJson VersionInfoJson { get; private set; }

        /// <summary>
        /// Reads the stream to its end and deserialises it in one go; disposing the StreamReader
        /// also disposes aStream.
        /// </summary>
        public void Read(Stream aStream, string aUri)
        {
            using (StreamReader reader = new StreamReader(aStream))
            {
                string contents = reader.ReadToEnd();
                VersionInfoJson = JsonConvert.DeserializeObject<VersionInfoJson>(contents);
            }
        }
    }

    public class VersionInfoJson
    {
        /// <summary>
        /// Starts every table as an empty array, so keys missing from the feed leave empty tables
        /// rather than null.
        /// </summary>
        public VersionInfoJson()
        {
            Releases = new ReleaseJson[0];
            ProductsV1 = new ProductJson[0];
            ProductsV2 = new ProductJson[0];
        }

        [JsonProperty("releases")]
        public ReleaseJson[] Releases { get; set; }

        [JsonProperty("products")]
        public ProductJson[] ProductsV1 { get; set; }

        [JsonProperty("productsV2")]
        public ProductJson[] ProductsV2 { get; set; }

        public class ReleaseJson
        {
            [JsonProperty("date")]
            public DateTime Date { get; set; }

            [JsonProperty("version")]
            public string Version { get; set; }

            [JsonProperty("minkonfigversion")]
            public string MinKonfigVersion { get; set; }

            [JsonProperty("quality")]
            public string Quality { get; set; }

            [JsonProperty("variantids")]
            public string[] VariantIds { get; set; }

            [JsonProperty("releasenotesuri")]
            public string ReleaseNotesUri { get; set; }

            [JsonProperty("uri")]
            public string Uri { get; set; }

            [JsonProperty("privacyversion")]
            public uint PrivacyVersion { get; set; }

            [JsonProperty("privacyuri")]
            public string PrivacyUri { get; set; }

            [JsonProperty("licenseuri")]
            public string LicenseUri { get; set; }

            [JsonProperty("exaktlink")]
            public string ExaktLink { get; set; }
        }

        public class ProductJson
        {
            [JsonProperty("pcas")]
            public string[] Pcas { get; set; }

            [JsonProperty("variantid")]
            public string VariantId { get; set; }
        }
    }

    public static class VersionInfoJsonExtensions
    {
        /// <summary>
        /// Maps the feed's quality text to one update bit; any other text, including null, counts
        /// as Development.
        /// </summary>
        public static VersionInfo.EUpdateType Quality(this VersionInfoJson.ReleaseJson aJson)
        {
            switch (aJson.Quality)
            {
                case "release":
                    return VersionInfo.EUpdateType.Stable;
                case "beta":
                    return VersionInfo.EUpdateType.Beta;
                case "nightly":
                    return VersionInfo.EUpdateType.Nightly;
                default:
                    return VersionInfo.EUpdateType.Development;
            }
        }
    }
}
