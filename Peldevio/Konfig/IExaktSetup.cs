/*
 * Declares the setup contract. Commands arrive as Newtonsoft JObject messages, and results leave
 * as Xapp JsonObject values through an IExaktSetupListener, which hears of hub changes and of
 * devices being added, updated and removed. Each IExaktSetupDevice carries its own Id, a pending
 * flag and its Json, and is refreshed from an IExaktDevice together with a compatibility object.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using System;

namespace Peldevio.Konfig
{
    public interface IExaktSetup : IDisposable
    {
        void SetListener(IExaktSetupListener aListener);

        void DeviceMessage(string aName, JObject aJson);
        void StartSpeakerTest(JObject aJson);
        void StopSpeakerTest();

        void OfflineRefresh();
        void FeedRefresh();
    }

    public interface IExaktSetupDevice
    {
        string Id { get; }
        bool HasPending { get; }

        JsonObject Json { get; }

        void DeviceMessage(string aName, JObject aJson);

        void Update(IExaktDevice aDevice, IExaktCompatability aExaktCompatibility);
    }

    public interface IExaktSetupListener
    {
        void HubChanged(JsonObject aJson);

        void DeviceAdded(JsonObject aJson);
        void DeviceUpdated(JsonObject aJson);
        void DeviceRemoved(JsonObject aJson);
    }
}
