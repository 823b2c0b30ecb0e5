/*
 * Keeps a list of setup wrappers for the hub's external sink devices and tells one listener about
 * device additions, updates and removals, along with a hub-wide status object. A single lock
 * guards all shared state. The hub's device-change event rebuilds the list by matching ids, and
 * the listener is notified after the lock is released. Speaker test, offline refresh and feed
 * refresh each set a flag and push the status, then clear the flag in an asynchronous completion
 * callback and push the status again. Swapping the listener sends removals to the old one and
 * additions to the new one, so each listener sees a consistent device set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

using CyreTro.Xapp;

using Peldevio.ossExaktCompatibility;


namespace Peldevio.Konfig
{
    class ExaktSetup : IExaktSetup
    {
        public ExaktSetup(IExaktHub aHub, ExaktCompatabilityFeed aExaktCompatibilityFeed, IExaktFirmwareCache aCache, AssetManagerFeed aAssetManagerFeed, IUpdateListener aUpdateListener, INcsi aNcsi)
        {
            iLock = new object();

            iHub = aHub;
            iDeviceList = new List<IExaktSetupDevice>();

            iExaktCompatibilityFeed = aExaktCompatibilityFeed;
            iCache = aCache;
            iAssetManagerFeed = aAssetManagerFeed;
            iUpdateListener = aUpdateListener;
            iNcsi = aNcsi;

            iHub.EventDevicesChanged += ExaktHubChanged;
            iNcsi.ConnectionStatusChanged += NcsiStatusChanged;
            // the hub's devices so far: the next change may be long in coming
            ExaktHubChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Events are unhooked first so no handler can run against a listener being cleared.
        /// SetListener(null) then sends DeviceRemoved for every current device; the nested lock is
        /// fine because Monitor locks are re-entrant.
        /// </summary>
        public void Dispose()
        {
            iHub.EventDevicesChanged -= ExaktHubChanged;
            iNcsi.ConnectionStatusChanged -= NcsiStatusChanged;

            lock (iLock)
            {
                SetListener(null);
            }
        }

        public void SetListener(IExaktSetupListener aListener)
        {
            lock (iLock)
            {
                // Setting the same listener again returns at once, so it never gets duplicate
                // removed or added messages.
                if (aListener == iListener)
                {
                    return;
                }

                // The old listener is sent DeviceRemoved for every device before the switch,
                // leaving it with an empty view. The new listener then gets the full list plus the
                // hub status.
                if (iListener != null)
                {
                    foreach (IExaktSetupDevice device in iDeviceList)
                    {
                        iListener.DeviceRemoved(device.Json);
                    }
                }

                iListener = aListener;

                if (iListener != null)
                {
                    foreach (IExaktSetupDevice device in iDeviceList)
                    {
                        iListener.DeviceAdded(device.Json);
                    }

                    iListener.HubChanged(Json);
                }
            }
        }

        public void DeviceMessage(string aName, JObject aJson)
        {
            lock (iLock)
            {
                string deviceId = aJson["deviceId"].Value<string>();
                // First throws InvalidOperationException when no wrapped device has this id, for
                // example a source device that was never wrapped.
                iDeviceList.First(d => d.Id == deviceId).DeviceMessage(aName, aJson);
            }
        }

        public void StartSpeakerTest(JObject aJson)
        {
            lock (iLock)
            {
                // Only one test can run at a time. An empty id, channel 0 and no pending
                // transition together mean the test state is idle.
                Assert.Check(iTestDeviceId == "");
                Assert.Check(iTestInputChannel == 0);
                Assert.Check(!iTestTransitioning);

                iTestDeviceId = aJson["deviceId"].Value<string>();
                iTestInputChannel = aJson["inputChannel"].Value<uint>();

                // The flag stays true until the hub's callback runs. Meanwhile Json reports
                // speakerTestAllowed as false, and DeviceChanged will not auto-stop the test.
                iTestTransitioning = true;
                iHub.StartSpeakerTest(iTestDeviceId, iTestInputChannel, () =>
                {
                    lock (iLock)
                    {
                        iTestTransitioning = false;
                        if (iListener != null)
                        {
                            iListener.HubChanged(Json);
                        }
                    }
                });

                // The listener sees the transitioning state right away, then again once the hub's
                // callback clears it.
                if (iListener != null)
                {
                    iListener.HubChanged(Json);
                }
            }
        }

        public void StopSpeakerTest()
        {
            lock (iLock)
            {
                // A stop needs a running test whose start has completed; calling it while the
                // start is still transitioning fails the assert.
                Assert.Check(iTestDeviceId != "");
                Assert.Check(!iTestTransitioning);

                // The id and channel are cleared before the hub finishes stopping, so the status
                // already shows no test while speakerTestAllowed stays false.
                iTestDeviceId = "";
                iTestInputChannel = 0;
                iTestTransitioning = true;
                iHub.StopSpeakerTest(() =>
                {
                    lock (iLock)
                    {
                        iTestTransitioning = false;
                        if (iListener != null)
                        {
                            iListener.HubChanged(Json);
                        }
                    }
                });

                if (iListener != null)
                {
                    iListener.HubChanged(Json);
                }
            }
        }

        public void OfflineRefresh()
        {
            lock (iLock)
            {
                // A second refresh while one is in flight fails this assert. The completion
                // callback checks that the flag is still set.
                Assert.Check(!iOfflineRefreshing);
                iOfflineRefreshing = true;
                if (iListener != null)
                {
                    iListener.HubChanged(Json);
                }
            }

            // Refresh is called outside the lock; the callback takes the lock again itself.
            iNcsi.Refresh(() =>
            {
                lock (iLock)
                {
                    Assert.Check(iOfflineRefreshing);
                    iOfflineRefreshing = false;
                    if (iListener != null)
                    {
                        iListener.HubChanged(Json);
                    }
                }
            });
        }

        public void FeedRefresh()
        {
            lock (iLock)
            {
                // Works like OfflineRefresh, but the flag tracks the compatibility feed's refresh.
                Assert.Check(!iFeedRefreshing);
                iFeedRefreshing = true;
                if (iListener != null)
                {
                    iListener.HubChanged(Json);
                }
            }

            iExaktCompatibilityFeed.Refresh(() =>
            {
                lock (iLock)
                {
                    Assert.Check(iFeedRefreshing);
                    iFeedRefreshing = false;
                    if (iListener != null)
                    {
                        iListener.HubChanged(Json);
                    }
                }
            });
        }

        void ExaktHubChanged(object sender, EventArgs e)
        {
            var added = new List<IExaktSetupDevice>();
            var updated = new List<IExaktSetupDevice>();
            var removed = new List<IExaktSetupDevice>();

            IExaktSetupListener listener;

            lock (iLock)
            {
                var devices = iHub.Devices;
                var exaktCompatibility = iExaktCompatibilityFeed.ExaktCompatability;

                // The listener is captured under the lock, so the notifications below go to
                // whichever listener was current when the list was rebuilt.
                listener = iListener;

                List<IExaktSetupDevice> deviceList = new List<IExaktSetupDevice>();
                // removed starts as every known wrapper; each one matched by id is taken out, so
                // only wrappers whose device left the hub remain.
                removed.AddRange(iDeviceList);
                foreach (var device in devices)
                {
                    IExaktSetupDevice setupDevice = iDeviceList.FirstOrDefault(d => d.Id == device.Id);
                    if (setupDevice == null)
                    {
                        // Only external sinks get a wrapper; hub and source devices leave
                        // setupDevice null and are left out of the list. Example: old list [A, D],
                        // hub reports A, new external sink B, source C → A updated, B added, D
                        // removed, new list [A, B].
                        var exaktDeviceVisitor = new ExaktDeviceVisitor(
                        setup =>
                        {
                            setupDevice = new ExaktSetupDeviceSinkExternal(setup, DeviceChanged, iHub.ExaktLinkVersion, exaktCompatibility, iAssetManagerFeed, iCache, iUpdateListener);
                        },
                        hub =>
                        {
                            setupDevice = null;
                        },
                        source =>
                        {
                        });

                        device.Visit(exaktDeviceVisitor);

                        if (setupDevice != null)
                        {
                            added.Add(setupDevice);
                            deviceList.Add(setupDevice);
                        }
                    }
                    else
                    {
                        // Existing wrappers are refreshed with the current device and
                        // compatibility data rather than recreated.
                        setupDevice.Update(device, exaktCompatibility);
                        updated.Add(setupDevice);
                        removed.Remove(setupDevice);
                        deviceList.Add(setupDevice);
                    }

                    UserLog.WriteLine(string.Format("ExaktSetup.ExaktHubChanged: {0} added", device.Id));
                }

                // The list is replaced as a whole, in the order the hub gives its devices.
                iDeviceList = deviceList;
            }

            // Notifications go out after the lock is released, in this order: removed, updated,
            // added, then hub status.
            if (listener != null)
            {
                foreach (IExaktSetupDevice device in removed)
                {
                    listener.DeviceRemoved(device.Json);
                }
                foreach (IExaktSetupDevice device in updated)
                {
                    listener.DeviceUpdated(device.Json);
                }
                foreach (IExaktSetupDevice device in added)
                {
                    listener.DeviceAdded(device.Json);
                }
                listener.HubChanged(Json);
            }
        }

        /// <summary>
        /// Passed to every wrapper as its change callback. It forwards the device's new JSON and
        /// the recalculated hub status.
        /// </summary>
        private void DeviceChanged(JsonObject aJson)
        {
            lock (iLock)
            {
                if (iListener != null)
                {
                    iListener.DeviceUpdated(aJson);
                    iListener.HubChanged(Json);
                }

                // Any device change during a settled speaker test stops the test. StopSpeakerTest
                // takes the same lock again.
                if (!String.IsNullOrEmpty(iTestDeviceId) && !iTestTransitioning)
                {
                    StopSpeakerTest();
                }
            }
        }

        /// <summary>
        /// The offline field in Json reads iNcsi.Status, so resending the hub status is enough
        /// here.
        /// </summary>
        void NcsiStatusChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                if (iListener != null)
                {
                    iListener.HubChanged(Json);
                }
            }
        }

        /// <summary>
        /// Each read builds a new snapshot from shared fields and takes no lock itself.
        /// </summary>
        private JsonObject Json
        {
            get
            {
                // A test is allowed only when no wrapper has pending work and no start or stop is
                // transitioning.
                var nonePending = iDeviceList.Where(d => d.HasPending).Count() == 0;

                // Reports external sinks when the hub has no internal device, or when any hub
                // device is an external sink.
                var hasExternal = !iHub.HasInternal || iHub.Devices.Any(d => d is ExaktDeviceSinkExternal);

                var showPleaseWait = !iHub.Ready;

                var jsonObject = new JsonObject();
                jsonObject.Add("speakerTestAllowed", new JsonValueBool(nonePending && !iTestTransitioning));
                jsonObject.Add("speakerTestDeviceId", new JsonValueString(iTestDeviceId));
                jsonObject.Add("speakerTestInputChannel", new JsonValueUint(iTestInputChannel));
                jsonObject.Add("hasExternalSinks", new JsonValueBool(hasExternal));
                jsonObject.Add("showPleaseWait", new JsonValueBool(showPleaseWait));
                // Any status other than Online, not just a confirmed disconnect, counts as
                // offline.
                jsonObject.Add("offline", new JsonValueBool(iNcsi.Status != ENetworkConnectivityStatus.Online));
                jsonObject.Add("offlineRefreshing", new JsonValueBool(iOfflineRefreshing));
                jsonObject.Add("noFeedData", new JsonValueBool(iAssetManagerFeed.AssetManager == null));
                jsonObject.Add("feedOverride", new JsonValueBool(!iExaktCompatibilityFeed.IsDefaultFeed));
                jsonObject.Add("feedRefreshing", new JsonValueBool(iFeedRefreshing));

                return jsonObject;
            }
        }

        /// <summary>
        /// Guards the device list, the test and refresh flags and the listener.
        /// </summary>
        private object iLock;
        private IExaktHub iHub;
        private List<IExaktSetupDevice> iDeviceList;

        /// <summary>
        /// Together with channel 0, the empty string marks that no test is running; the asserts
        /// check these values.
        /// </summary>
        private string iTestDeviceId = "";
        private uint iTestInputChannel = 0;
        /// <summary>
        /// True from a start or stop request until the hub's completion callback runs.
        /// </summary>
        private bool iTestTransitioning = false;

        private bool iOfflineRefreshing;
        private bool iFeedRefreshing;

        private IExaktSetupListener iListener;

        private ExaktCompatabilityFeed iExaktCompatibilityFeed;
        private IExaktFirmwareCache iCache;
        private AssetManagerFeed iAssetManagerFeed;
        private IUpdateListener iUpdateListener;
        private INcsi iNcsi;
    }
}
