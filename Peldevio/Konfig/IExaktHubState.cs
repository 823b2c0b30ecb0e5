/*
 * Declares IExaktHubState, a read-only snapshot of a hub: its device list, a channel sequence per
 * string key, and the current and available speaker configurations.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktXml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTro.Net.ControlPoint;
using CyreTro.Xapp;
using System.Collections.Generic;

namespace Peldevio.Konfig
{
    public interface IExaktHubState
    {
        DeviceListV1 DeviceList { get; }

        Dictionary<string, IEnumerable<EExaktChannel>> ChannelMap { get; }

        EExaktSpeakerConfig SpeakerConfig { get; }

        IEnumerable<EExaktSpeakerConfig> AvailableSpeakerConfigs { get; }
    }
}
