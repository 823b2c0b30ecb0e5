/*
 * Loads a zipped asset bundle held in a cache item. The constructor finds the JSON manifest inside
 * the archive and turns each of its arrays into in-memory info objects. It then copies image,
 * connection and fragment files out of the archive into an image cache under flattened keys. The
 * lookup methods search those arrays; for products, speakers and manufacturers they return
 * placeholder objects rather than null when nothing matches. GetResource serves
 * 'assetmanager/konfig/...' URIs, first from the image cache and otherwise by reopening the
 * archive. All state is set in the constructor and only read afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Peldevio.ossExaktCompatibility;
using Newtonsoft.Json;

namespace Peldevio.Konfig
{
    public class AssetManager : IAssetManager
    {
        /// <summary>
        /// Kept so GetResource can reopen the archive for entries that were not copied into the
        /// image cache.
        /// </summary>
        private ICacheItem iCacheItem;
        /// <summary>
        /// Written by the constructor and read by GetResource; its keys are archive entry names
        /// with '/' replaced by '-'.
        /// </summary>
        private ICacheStorage iImageCache;
        /// <summary>
        /// These arrays stay null until the manifest is parsed and are not changed afterwards.
        /// </summary>
        private IEnumerable<ProductVariantInfo> iProductVariants;
        private IEnumerable<ConnectionInfo> iConnectionInfos;
        private IEnumerable<SpeakerVariantInfo> iSpeakerVariants;
        private IEnumerable<SystemVariantInfo> iSystemVariants;
        private IEnumerable<ManufacturerInfo> iManufacturerInfo;
        private IEnumerable<PhysicalSpeakerDesignInfo> iPhysicalSpeakerDesigns;
        private IEnumerable<SurfaceInfo> iSurfaceConstructions;
        private IEnumerable<SurfaceInfo> iSurfaceFeatures;

        /// <summary>
        /// Together these two constants form the 'assetmanager/konfig/' prefix that the constructor
        /// adds to manifest paths and that GetResource requires.
        /// </summary>
        private const string kAssetManager = "assetmanager";
        private const string kKonfigAsset = "konfig";
        /// <summary>
        /// Matched with EndsWith, so the manifest is found in any folder of the archive; the break
        /// below means the first matching file wins.
        /// </summary>
        private const string kManifestFilename = "AssetsV3.json";

        public AssetManager(ICacheItem aCacheItem, ICacheStorage aImageCache)
        {
            iCacheItem = aCacheItem;
            iImageCache = aImageCache;
            // Data() reads the whole cache item into a byte array, so the archive is parsed from
            // memory.
            using (var ms = new MemoryStream(aCacheItem.Data()))
            {
                var zipFile = new ZipFile(ms);
                foreach (ZipEntry entry in zipFile)
                {
                    if (entry.IsFile)
                    {
                        if (entry.Name.EndsWith(kManifestFilename))
                        {
                            JsonSerializer jsonSerializer = new JsonSerializer();
                            using (StreamReader sr = new StreamReader(zipFile.GetInputStream(entry)))
                            {
                                // The manifest is bound to KonfigAssetsV2Json, and every one of
                                // its arrays is projected with Select below, so each must be
                                // present.
                                KonfigAssetsV2Json assets = jsonSerializer.Deserialize<KonfigAssetsV2Json>(new JsonTextReader(sr));

                                // Each projection ends in ToArray so that it runs now, while
                                // zipFile and the memory stream are still open; a lazy sequence
                                // would try to read entries after Close. For example, an imageUri
                                // of 'Assets/img/p.png' becomes
                                // 'assetmanager/konfig/Assets/img/p.png'.
                                iProductVariants = assets.ProductVariantInfo.Select((info) =>
                                {
                                    return new ProductVariantInfo(
                                        info.Id,
                                        info.Name,
                                        string.Format("{0}/{1}/{2}", kAssetManager, kKonfigAsset, info.ImageUri)
                                    );
                                }).ToArray();

                                // Unlike images, templates are read to text right here. GetEntry
                                // looks up the exact entry named by the template key, and the text
                                // is stored in the ConnectionInfo, so later calls need no archive
                                // access.
                                iConnectionInfos = assets.ConnectionInfo.Select((info) =>
                                {
                                    var entry_ = zipFile.GetEntry(info.TemplateUri);
                                    string template;
                                    using (var entryData = zipFile.GetInputStream(entry_))
                                    {
                                        using (var sr_ = new StreamReader(entryData))
                                        {
                                            template = sr_.ReadToEnd();
                                        }
                                    }
                                    return new ConnectionInfo(
                                        new Pcas(info.Pcas),
                                        info.Channels,
                                        new SpeakerTypeId(info.SpeakerManufacturerId, info.SpeakerModelId),
                                        info.StreamId,
                                        string.Format("{0}/{1}/{2}", kAssetManager, kKonfigAsset, info.ImageUri),
                                        template
                                    );
                                }).ToArray();

                                iSpeakerVariants = assets.SpeakerVariantInfo.Select((info) =>
                                {
                                    return new SpeakerVariantInfo(
                                        new SpeakerTypeId(info.ManufacturerId, info.ModelId),
                                        info.Name,
                                        string.Format("{0}/{1}/{2}", kAssetManager, kKonfigAsset, info.ImageUri)
                                    );
                                }).ToArray();

                                // Channels arrives as a string and is parsed with UInt32.Parse, so
                                // a non-numeric value throws and stops the constructor. The
                                // connection URI is prefixed like an image path and is later
                                // copied into the image cache.
                                iSystemVariants = assets.SystemVariantInfo.Select((info) =>
                                {
                                    return new SystemVariantInfo(
                                        new Pcas(info.Pcas),
                                        new SpeakerTypeId(info.SpeakerManufacturerId, info.SpeakerModelId),
                                        UInt32.Parse(info.Channels),
                                        info.StreamId,
                                        string.Format("{0}/{1}/{2}", kAssetManager, kKonfigAsset, info.ConnectionUri)
                                    );
                                }).ToArray();

                                iManufacturerInfo = assets.ManufacturerInfo.Select((info) =>
                                {
                                    return new ManufacturerInfo(
                                        info.Id,
                                        info.Name,
                                        string.Format("{0}/{1}/{2}", kAssetManager, kKonfigAsset, info.ImageUri)
                                    );
                                }).ToArray();

                                // The design text is read eagerly from the entry named by uri, in
                                // the same way as the connection templates.
                                iPhysicalSpeakerDesigns = assets.PhysicalSpeakerDesignInfo.Select((info) =>
                                {
                                    var entry_ = zipFile.GetEntry(info.Uri);
                                    string design;
                                    using (var entryData = zipFile.GetInputStream(entry_))
                                    {
                                        using (var sr_ = new StreamReader(entryData))
                                        {
                                            design = sr_.ReadToEnd();
                                        }
                                    }
                                    return new PhysicalSpeakerDesignInfo(
                                        new SpeakerTypeId(info.ManufacturerId, info.ModelId),
                                        design);
                                }).ToArray();

                                // Surface constructions and features share SurfaceInfo and are
                                // mapped field for field.
                                iSurfaceConstructions = assets.SurfaceConstructionInfo.Select((info) =>
                                {
                                    return new SurfaceInfo(
                                        info.Name,
                                        info.Description,
                                        info.Type,
                                        info.SurfaceType,
                                        info.Absorption
                                        );
                                }).ToArray();

                                iSurfaceFeatures = assets.SurfaceFeatureInfo.Select((info) =>
                                {
                                    return new SurfaceInfo(
                                        info.Name,
                                        info.Description,
                                        info.Type,
                                        info.SurfaceType,
                                        info.Absorption
                                        );
                                }).ToArray();

                            }
                            // Stops at the first manifest; any later file ending in the same name
                            // is ignored.
                            break;
                        }
                    }
                }

                // The manifest must have been found by now, because this loop reads the arrays
                // filled above. It gathers the image URIs of products, connections, speakers and
                // manufacturers, plus the system connection URIs. Templates and designs are left
                // out because their text is already in memory.
                foreach (string resource in iProductVariants.Select(p =>
                    {
                        return p.ImageUri;
                    }).Concat(iConnectionInfos.Select(c =>
                        {
                            return c.ImageUri;
                        })).Concat(iSpeakerVariants.Select(s =>
                            {
                                return s.ImageUri;
                            })).Concat(iSystemVariants.Select(s =>
                                {
                                    return s.ConnectionUri;
                                })).Concat(iManufacturerInfo.Select(s =>
                                    {
                                        return s.ImageUri;
                                    })))
                {
                    string prefix = string.Format("{0}/{1}/", kAssetManager, kKonfigAsset);
                    // Strips the 20-character 'assetmanager/konfig/' prefix to get back the
                    // archive entry name; every gathered URI was built with that prefix above.
                    string uri = resource.Substring(prefix.Length);
                    // Scans the whole archive for each URI, so the cost grows with URIs times
                    // entries. A URI with no matching entry is skipped without error, and a URI
                    // listed twice is copied twice.
                    foreach (ZipEntry entry in zipFile)
                    {
                        if (entry.IsFile && entry.Name == uri)
                        {
                            using (var s = zipFile.GetInputStream(entry))
                            {
                                // Flattens the path into a single cache key, so 'Assets/img/p.png'
                                // becomes 'Assets-img-p.png'. GetResource applies the same
                                // mapping, so it finds what is written here.
                                uri = uri.Replace('/', '-');
                                iImageCache.Invalidate(uri);
                                using (var ds = iImageCache.OpenWrite(uri))
                                {
                                    s.CopyTo(ds);
                                }
                            }
                            break;
                        }
                    }
                }

                // Also copies every file under 'Assets/fragments', whether or not the manifest
                // refers to it, so GetResource can serve
                // 'assetmanager/konfig/Assets/fragments/...' from the cache.
                foreach (ZipEntry entry in zipFile)
                {
                    if (entry.IsFile && entry.Name.StartsWith("Assets/fragments"))
                    {
                        using (var s = zipFile.GetInputStream(entry))
                        {
                            string uri = entry.Name.Replace('/', '-');
                            iImageCache.Invalidate(uri);
                            using (var ds = iImageCache.OpenWrite(uri))
                            {
                                s.CopyTo(ds);
                            }
                        }
                    }
                }
                zipFile.Close();
            }
        }

        /// <summary>
        /// Builds a Pcas from each stored Id array and compares it with aPcas, taking the first
        /// match in manifest order. It never returns null: an unknown Pcas gets a placeholder with
        /// a null Id. The placeholder's image path lacks the assetmanager prefix, so GetResource
        /// would return null for it.
        /// </summary>
        public ProductVariantInfo GetProductVariant(Pcas aPcas)
        {
            ProductVariantInfo productVariant = iProductVariants.FirstOrDefault(p =>
            {
                return new Pcas(p.Id) == aPcas;
            });
            if (productVariant == null)
            {
                return new ProductVariantInfo(null, "Unknown Product", "images/NotFound.png");
            }
            return productVariant;
        }

        /// <summary>
        /// Tries an exact match on all four keys first. If there is none, it falls back to the
        /// first entry with the same Pcas and channel count, ignoring speaker type and stream. It
        /// returns null only when that fails too.
        /// </summary>
        public ConnectionInfo GetConnectionInfo(Pcas aPcas, UInt32 aChannels, SpeakerTypeId aSpeakerTypeId, string aStreamId)
        {
            ConnectionInfo connectionInfo = iConnectionInfos.FirstOrDefault(c =>
            {
                return c.Pcas == aPcas && c.Channels == aChannels && c.SpeakerTypeId == aSpeakerTypeId && c.StreamId == aStreamId;
            });
            if (connectionInfo == null)
            {
                connectionInfo = iConnectionInfos.FirstOrDefault(c =>
                {
                    return c.Pcas == aPcas && c.Channels == aChannels;
                });
            }
            return connectionInfo;
        }

        public IEnumerable<SpeakerVariantInfo> SpeakerVariants
        {
            get { return iSpeakerVariants; }
        }

        /// <summary>
        /// Never returns null. An unknown speaker type gets a placeholder whose name is the model
        /// id, or a fixed name when the model id is 'exakt.design'.
        /// </summary>
        public SpeakerVariantInfo GetSpeakerVariant(SpeakerTypeId aSpeakerTypeId)
        {
            SpeakerVariantInfo speakerVariant = iSpeakerVariants.FirstOrDefault(s =>
            {
                return s.SpeakerTypeId == aSpeakerTypeId;
            });
            if (speakerVariant != null)
            {
                return speakerVariant;
            }
            if (aSpeakerTypeId.ModelId == "exakt.design")
            {
                return new SpeakerVariantInfo(aSpeakerTypeId, "Exakt Design Speaker", "images/SpeakerUnknown.png");
            }
            return new SpeakerVariantInfo(aSpeakerTypeId, aSpeakerTypeId.ModelId, "images/SpeakerUnknown.png");
        }

        /// <summary>
        /// Needs an exact match on all four keys and has no fallback, so callers must handle null.
        /// </summary>
        public SystemVariantInfo GetSystemVariant(Pcas aPcas, SpeakerTypeId aSpeakerTypeId, UInt32 aChannels, string aStreamId)
        {
            return iSystemVariants.FirstOrDefault(s =>
            {
                return s.Pcas == aPcas && s.SpeakerTypeId == aSpeakerTypeId && s.Channels == aChannels && s.StreamId == aStreamId;
            });
        }

        /// <summary>
        /// Matches on manufacturer id and, like GetSpeakerVariant, falls back to a placeholder
        /// instead of null. The placeholder uses the id itself as its name, except for
        /// 'exakt.design'.
        /// </summary>
        public ManufacturerInfo GetManufacturerInfo(string aManufacturerId)
        {
            ManufacturerInfo manufacturerInfo = iManufacturerInfo.FirstOrDefault(m =>
            {
                return m.Id == aManufacturerId;
            });
            if (manufacturerInfo != null)
            {
                return manufacturerInfo;
            }
            if (aManufacturerId == "exakt.design")
            {
                return new ManufacturerInfo(aManufacturerId, "Exakt Design", "images/NotFound.png");
            }
            return new ManufacturerInfo(aManufacturerId, aManufacturerId, "images/NotFound.png");
        }

        public IEnumerable<PhysicalSpeakerDesignInfo> PhysicalSpeakerDesigns
        {
            get { return iPhysicalSpeakerDesigns; }
        }

        public IEnumerable<SurfaceInfo> SurfaceConstructions
        {
            get { return iSurfaceConstructions; }
        }

        public IEnumerable<SurfaceInfo> SurfaceFeatures
        {
            get { return iSurfaceFeatures; }
        }

        /// <summary>
        /// Splitting into at most three parts keeps any further slashes in the last part:
        /// 'assetmanager/konfig/Assets/img/p.png' gives 'Assets/img/p.png', which is flattened to
        /// the key 'Assets-img-p.png'. Any other prefix, or fewer than three parts, returns null.
        /// </summary>
        public Stream GetResource(string aUri)
        {
            string[] arr = aUri.Split(new char[] { '/' }, 3);
            if (arr.Count() > 2 && arr[0] == kAssetManager && arr[1] == kKonfigAsset)
            {
                string id = arr[2].Replace('/', '-');
                if (iImageCache.Exists(id))
                {
                    // The cache stream is copied into a rewound MemoryStream so it can be disposed
                    // here; the caller owns the returned copy.
                    var output = new MemoryStream();
                    using (var stream = iImageCache.OpenRead(id))
                    {
                        stream.CopyTo(output);
                        output.Seek(0L, SeekOrigin.Begin);
                        return output;
                    }
                }
                else
                {
                    // On a cache miss the whole archive is read again and scanned for the exact
                    // entry name. The entry is returned as a rewound in-memory copy and is not
                    // written into the cache. Returns null if no entry matches.
                    using (var ms = new MemoryStream(iCacheItem.Data()))
                    {
                        ZipFile zipFile = new ZipFile(ms);

                        foreach (ZipEntry entry in zipFile)
                        {
                            if (entry.IsFile && entry.Name == arr[2])
                            {
                                var output = new MemoryStream();
                                using (var stream = zipFile.GetInputStream(entry))
                                {
                                    stream.CopyTo(output);
                                    output.Seek(0L, SeekOrigin.Begin);
                                }
                                zipFile.Close();
                                return output;
                            }
                        }

                        zipFile.Close();
                    }
                }
            }
            return null;
        }
    }
}
