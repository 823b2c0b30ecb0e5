/*
 * Checks for, and loads, the cached build artifacts that a room configuration needs. Both paths
 * pick the same artifacts: the bitstream, compiler and speaker design always, the physical speaker
 * design only when its URI is set and not "None", and the fallback only when present. Exists asks
 * the cache about each artifact in turn. RoomConfiguration fetches each one on a background task
 * and bundles the results into an ExaktRoomConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldevio.ossExaktCompatibility;

namespace Peldevio.Konfig
{
    public class ExaktFirmwareCache : IExaktFirmwareCache
    {
        private readonly string iBaseUri;
        private readonly ICache iCache;

        public ExaktFirmwareCache(string aBaseUri, ICache aCache)
        {
            iBaseUri = aBaseUri;
            iCache = aCache;
        }

        public bool Exists(RoomConfiguration aRoomConfiguration)
        {
            var artifacts = new List<IBuildArtifact>();

            artifacts.Add(aRoomConfiguration.Bitstream);
            artifacts.Add(aRoomConfiguration.Compiler);
            artifacts.Add(aRoomConfiguration.SpeakerDesign);
            // A "None" URI is treated the same as an empty one, and is kept out of the list before
            // it can reach the Uri constructor in Exists.
            if (!string.IsNullOrEmpty(aRoomConfiguration.PhysicalSpeakerDesign.Uri) &&
                aRoomConfiguration.PhysicalSpeakerDesign.Uri != "None")
            {
                artifacts.Add(aRoomConfiguration.PhysicalSpeakerDesign);
            }

            if (aRoomConfiguration.Fallback != null)
            {
                artifacts.Add(aRoomConfiguration.Fallback);
            }

            // All stops at the first artifact the cache lacks, so the result is true only when
            // every listed artifact is present.
            return artifacts.All(a => this.Exists(a));
        }

        public bool Exists(IBuildArtifact aBuildArtifact)
        {
            return iCache.Exists(new Uri(aBuildArtifact.Uri));
        }

        public Task<ExaktRoomConfiguration> RoomConfiguration(RoomConfiguration aRoomConfiguration)
        {
            // The fetches run one after another on a pool thread, each waited on before the next
            // starts. If any fetch faults, Wait throws and the returned task faults with it.
            // Skipped physical and fallback artifacts reach the result as null.
            return Task.Factory.StartNew(() =>
                {
                    var bitstreamTask = this.Artifact(aRoomConfiguration.Bitstream.Uri);
                    bitstreamTask.Wait();
                    var bitstreamItem = bitstreamTask.Result;

                    var compilerTask = this.Artifact(aRoomConfiguration.Compiler.Uri);
                    compilerTask.Wait();
                    var compilerItem = compilerTask.Result;

                    var globalTask = this.Artifact(aRoomConfiguration.SpeakerDesign.Uri);
                    globalTask.Wait();
                    var globalItem = globalTask.Result;

                    ICacheItem physicalItem = null;
                    if (!string.IsNullOrEmpty(aRoomConfiguration.PhysicalSpeakerDesign.Uri) &&
                        aRoomConfiguration.PhysicalSpeakerDesign.Uri != "None")
                    {
                        var physicalTask = this.Artifact(aRoomConfiguration.PhysicalSpeakerDesign.Uri);
                        physicalTask.Wait();
                        physicalItem = physicalTask.Result;
                    }

                    ICacheItem fallbackItem = null;
                    if (aRoomConfiguration.Fallback != null)
                    {
                        var fallbackTask = this.Artifact(aRoomConfiguration.Fallback.Uri);
                        fallbackTask.Wait();
                        fallbackItem = fallbackTask.Result;
                    }

                    return new ExaktRoomConfiguration(
                        aRoomConfiguration, 
                        bitstreamItem,
                        fallbackItem,
                        compilerItem,
                        globalItem,
                        physicalItem);
                });
        }

        public Task<ICacheItem> Artifact(string aUri)
        {
            return iCache.Fetch(new Uri(aUri), null, null);
        }
    }
}
