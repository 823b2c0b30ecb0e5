/*
 * Freezes the four hub-state values that ExaktHub reads under its lock, copying them into
 * read-only properties at construction. The copies are references, so the ChannelMap dictionary is
 * the same object the state held. Reassigning the state's members does not affect a snapshot, but
 * changes made inside those objects do.
 */
using System.Collections.Generic;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class ExaktHubStateSnapshot : IExaktHubState
    {
        public ExaktHubStateSnapshot(IExaktHubState aState)
        {
            this.DeviceList = aState.DeviceList;
            this.ChannelMap = aState.ChannelMap;
            this.SpeakerConfig = aState.SpeakerConfig;
            this.AvailableSpeakerConfigs = aState.AvailableSpeakerConfigs;
        }

        public DeviceListV1 DeviceList { get; private set; }
        public Dictionary<string, IEnumerable<EExaktChannel>> ChannelMap { get; private set; }

        public EExaktSpeakerConfig SpeakerConfig { get; private set; }
        public IEnumerable<EExaktSpeakerConfig> AvailableSpeakerConfigs { get; private set; }
    }
}
