/*
 * Bundles a room configuration with the cache items fetched for it by
 * ExaktFirmwareCache.RoomConfiguration. There, Fallback and PhysicalSpeakerDesign are null when
 * the configuration has none, and every other item is set.
 */
using Peldevio.ossExaktCompatibility;

namespace Peldevio.Konfig
{
    public class ExaktRoomConfiguration
    {
        /// <summary>
        /// All the item parameters share one type, so arguments are matched by position alone;
        /// Fallback comes second, before Compiler.
        /// </summary>
        public ExaktRoomConfiguration(
            RoomConfiguration aRoomConfiguration,
            ICacheItem aBitstream,
            ICacheItem aFallback,
            ICacheItem aCompiler,
            ICacheItem aSpeakerDesign,
            ICacheItem aPhysicalSpeakerDesign)
        {
            RoomConfiguration = aRoomConfiguration;
            Bitstream = aBitstream;
            Fallback = aFallback;
            Compiler = aCompiler;
            SpeakerDesign = aSpeakerDesign;
            PhysicalSpeakerDesign = aPhysicalSpeakerDesign;
        }
        public RoomConfiguration RoomConfiguration { get; private set; }
        public ICacheItem Bitstream { get; private set; }
        public ICacheItem Fallback { get; private set; }
        public ICacheItem Compiler { get; private set; }
        public ICacheItem SpeakerDesign { get; private set; }
        public ICacheItem PhysicalSpeakerDesign { get; private set; }
    }
}
