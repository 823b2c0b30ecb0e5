/*
 * Tracks one Exakt-capable product. It mirrors the product's Exakt state, turns fetched per-device
 * settings into Exakt devices, and runs channel changes, speaker tests and queued device work. A
 * device-list change from the state takes a snapshot and queues a settings fetch. The settings,
 * the latest snapshot and the compatibility feed then drive RebuildDeviceList, and
 * EventDevicesChanged is raised outside the lock. One lock guards the snapshot, the settings, the
 * device array and the flag that pauses snapshotting while a speaker test owns the channel map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using CyreTro.Net.ControlPoint.Proxies;
using Device = Peldevio.ossExaktXml.DeviceListV1.Device;

namespace Peldevio.Konfig
{
    public class ExaktHub : IExaktHub, IDisposable
    {
        /// <summary>
        /// Device ids ending in this suffix mark the product's internal device; all other ids are
        /// treated as external sinks.
        /// </summary>
        private const string kExaktDeviceInternal = @"/internal";

        private object iLock;

        private readonly string iUdn;
        private readonly IExaktHubFactory iFactory;
        private readonly ExaktCompatabilityFeed iExaktCompatibilityFeed;
        private readonly AssetManagerFeed iAssetManagerFeed;
        private readonly ExaktTaskQueue iTaskQueue;

        // Services
        private readonly ProxyProduct iProxyProduct;
        private readonly ICpProxyAvCyretroOrgVolume1 iServiceVolume;

        // Hub interface
        private Dictionary<Device, string> iDeviceSettings;
        /// <summary>
        /// Replaced by a new array on each rebuild rather than changed in place, so an array
        /// already returned by Devices stays as it was.
        /// </summary>
        private IExaktDevice[] iDeviceList;

        /// <summary>
        /// When false, a speaker test owns the channel map and state changes no longer replace the
        /// snapshot, so the map the test later restores is the one from before it started.
        /// StartSpeakerTest clears the flag, and the stop and failure paths set it again.
        /// </summary>
        private bool iEventStateChanges;
        /// <summary>
        /// Null until the state first reports ready; the members that read it assume that has
        /// already happened.
        /// </summary>
        private IExaktHubState iStateSnapshot;

        private Playback iPlayback;

        // Currently established state
        private ExaktHubState iState;

        public ExaktHub(
            string aUdn, 
            ProxyProduct aProxyProduct, 
            IExaktHubFactory aFactory, 
            ExaktCompatabilityFeed aExaktCompatibilityFeed, 
            AssetManagerFeed aAssetManagerFeed, 
            Action<IExaktHub> aReady)
        {
            iLock = new object();

            iUdn = aUdn;
            iFactory = aFactory;
            iExaktCompatibilityFeed = aExaktCompatibilityFeed;
            iAssetManagerFeed = aAssetManagerFeed;
            iTaskQueue = new ExaktTaskQueue();

            iProxyProduct = aProxyProduct;
            iServiceVolume = aFactory.CreateVolume();

            // Stays null until the first settings fetch completes. Ready,
            // StateConfigurationChanged and HandleChanged all test it to know whether a device
            // list can be built.
            iDeviceSettings = null;
            iDeviceList = new IExaktDevice[0];

            iEventStateChanges = true;
            iStateSnapshot = null;

            // Build the Exakt state
            iState = new ExaktHubState(
                aFactory,
                () =>
                {
                    iStateSnapshot = new ExaktHubStateSnapshot(iState);
                    aReady(this);
                });

            // Add event handlers
            iState.EventDeviceListChanged += StateDeviceListChanged;
            iState.EventConfigurationChanged += StateConfigurationChanged;

            // A change in either feed triggers a rebuild, since external sinks are built with the
            // current compatibility data.
            iExaktCompatibilityFeed.EventChanged += HandleChanged;
            iAssetManagerFeed.EventChanged += HandleChanged;
        }

        public void Dispose()
        {
            iServiceVolume.Dispose();
            iTaskQueue.Dispose();
            iState.Dispose();

            iExaktCompatibilityFeed.EventChanged -= HandleChanged;
            iAssetManagerFeed.EventChanged -= HandleChanged;
        }

        public bool Ready
        {
            get 
            { 
                lock (iLock)
                {
                    return iDeviceSettings != null; 
                }
            }
        }

        public string RoomName { get { return iProxyProduct.ProductRoom; } }
        public string ModelName { get { return iProxyProduct.ModelName; } }
        public string ImageUri { get { return iProxyProduct.ProductImageUri; } }
        public bool HasInternal
        {
            get
            {
                lock (iLock)
                {
                    // Reads the snapshot, not the built device list, so this reports an internal
                    // device even when RebuildDeviceList left it out.
                    return iStateSnapshot.DeviceList.Devices.Any(d => d.Id.EndsWith(kExaktDeviceInternal));
                }
            }
        }
        public string SerialNumber { get { return iState.ProductId; } }
        public string FirmwareVersion { get { return iState.FirmwareVersion; } }
        public string Udn { get { return iUdn; } }
        public string ExaktLinkVersion { get { lock (iLock) { return iState.ExaktLinkVersion; } } }

        public IEnumerable<IExaktDevice> Devices { get { lock (iLock) { return iDeviceList; } } }
        public event EventHandler EventDevicesChanged;

        public EExaktSpeakerConfig SpeakerConfig { get { lock (iLock) { return iStateSnapshot.SpeakerConfig; } } }
        public EExaktSpeakerConfig[] AvailableSpeakerConfigs
        {
            get
            {
                lock (iLock)
                {
                    return iStateSnapshot.AvailableSpeakerConfigs.ToArray();
                }
            }
        }

        public void StartSpeakerTest(string aDeviceId, uint aInputChannel, Action aCallback)
        {
            lock (iLock)
            {
                // Only one test may run at a time, which the assert checks. Clearing the flag
                // stops state changes from replacing the snapshot while the test map is in place.
                Assert.Check(iEventStateChanges);
                iEventStateChanges = false;

                // Every device keeps its channel count, but all channels go Off except input
                // aInputChannel of aDeviceId, which becomes FrontLeft. For example, {A: [L, R], B:
                // [L, R]} with device A and channel 1 gives {A: [Off, FrontLeft], B: [Off, Off]}.
                // The query is lazy and is evaluated by SetChannelMap while the lock is held.
                var channelMap = iStateSnapshot.ChannelMap
                    .Select(kv =>
                          {
                              var channels = kv.Value.Select(
                                  (c, i) =>
                                  kv.Key == aDeviceId && i == aInputChannel
                                      ? EExaktChannel.FrontLeft
                                      : EExaktChannel.Off);
                              return new KeyValuePair<string, IEnumerable<EExaktChannel>>(kv.Key, channels);
                          });

                var events = this.SetChannelMap(channelMap);

                Task.Factory.StartNew(
                    () =>
                    {
                        // Playback starts only after every device has acknowledged its new
                        // channels.
                        WaitHandle.WaitAll(events.ToArray());

                        iPlayback = iFactory.CreatePlayback();
                        iPlayback.Start();

                        aCallback();
                    })
                    .ContinueWith(
                        t =>
                        {
                            UserLog.WriteLine(String.Format("Uncaught test exception {0}", t.Exception));
                            // The test did not start: the hub follows its devices again, on the
                            // channels it had.
                            lock (iLock)
                            {
                                // Playback is already set if the failure came from Start or from
                                // aCallback, so it is disposed here before being cleared.
                                if (iPlayback != null)
                                {
                                    iPlayback.Dispose();
                                    iPlayback = null;
                                }
                                iEventStateChanges = true;
                                SetChannelMap(iStateSnapshot.ChannelMap);
                            }
                        },
                            TaskContinuationOptions.OnlyOnFaulted);
            }
        }

        public void StopSpeakerTest(Action aCallback)
        {
            // Must follow a successful StartSpeakerTest. Once playback reports it has stopped, the
            // callback pauses 300 ms, restores the snapshot's channel map and waits for every
            // device to acknowledge while still holding the lock, so other locked members wait
            // until the restore is done. Only then is playback disposed and aCallback run.
            Assert.Check(iPlayback != null);
            iPlayback.Stop(() =>
                                {
                                    Thread.Sleep(300);

                                    lock (iLock)
                                    {
                                        Assert.Check(!iEventStateChanges);
                                        iEventStateChanges = true;
                                        var waitHandles = SetChannelMap(iStateSnapshot.ChannelMap);
                                        WaitHandle.WaitAll(waitHandles.ToArray());
                                    }

                                    iPlayback.Dispose();
                                    iPlayback = null;
                                    aCallback();
                                });
        }

        public Task ScheduleTaskAndRefreshDevices(Action aAction, Action aActionComplete, bool aMute)
        {
            return iTaskQueue.ScheduleTask(() =>
                                               {
                                                   // A product in standby is woken first. The handler
                                                   // fires on any standby change but signals only once
                                                   // standby is off, and the wait gives up after 15
                                                   // seconds and carries on regardless.
                                                   if(iProxyProduct.Standby)
                                                   {
                                                       var evStandby = new ManualResetEvent(false);
                                                       EventHandler standbyHandler = (s, e) => { if(!iProxyProduct.Standby) { evStandby.Set(); } };
                                                       iProxyProduct.EventStandbyChanged += standbyHandler;
                                                       iProxyProduct.SetStandby(false, p => { }, p => { });
                                                       evStandby.WaitOne(15000);
                                                       iProxyProduct.EventStandbyChanged -= standbyHandler;
                                                   }

                                                   var unmute = false;
                                                   // Mute is applied only when asked for and not
                                                   // already on, and unmute records that, so the
                                                   // finally block undoes only a mute this task set
                                                   // itself.
                                                   if (aMute)
                                                   {
                                                       bool isMute;
                                                       iServiceVolume.SyncMute(out isMute);
                                                       if (!isMute)
                                                       {
                                                           iServiceVolume.SyncSetMute(true);
                                                           unmute = true;
                                                       }
                                                   }
                                                   
                                                   try
                                                   {
                                                       aAction();
                                                   }
                                                   finally 
                                                   { 
                                                       // aActionComplete and the unmute run even when
                                                       // aAction throws. The exception then leaves the
                                                       // task, and the settings refresh below is skipped.
                                                       aActionComplete(); 
                                                       if (unmute)
                                                       {
                                                           iServiceVolume.SyncSetMute(false);
                                                       }
                                                   }

                                                   // After the action, device settings are fetched
                                                   // again so the device list reflects what the action
                                                   // changed. The event is set before the settings are
                                                   // processed, which releases the queue as soon as
                                                   // they arrive, and the wait ends after 30 seconds
                                                   // even if no answer comes.
                                                   var ev = new ManualResetEvent(false);
                                                   lock (iLock)
                                                   {
                                                       iState.DeviceSettings(
                                                           (settings) =>
                                                               {
                                                                   ev.Set();
                                                                   StateDeviceSettingsChanged(settings);
                                                               });
                                                   }
                                                   ev.WaitOne(30000); 
                                               });
        }

        public void SetChannel(string aDeviceId, IEnumerable<EExaktChannel> aChannels, Action aCallback)
        {
            iState.SetChannel(aDeviceId, aChannels, aCallback);
        }

        public ExaktReprogDevice CreateReprogDevice(string aDeviceId, bool aPersist)
        {
            return iState.CreateReprogDevice(aDeviceId, aPersist);
        }

        /// <summary>
        /// Sends each device its channels at once and returns one event per device, each set by
        /// that device's completion callback, so callers decide whether to wait for them.
        /// </summary>
        private WaitHandle[] SetChannelMap(
            IEnumerable<KeyValuePair<string, IEnumerable<EExaktChannel>>> aChannelMap)
        {
            var waitHandles = new List<ManualResetEvent>();

            foreach (var kv in aChannelMap)
            {
                var ev = new ManualResetEvent(false);
                waitHandles.Add(ev);
                SetChannel(kv.Key, kv.Value, () => ev.Set());
            }

            return waitHandles.ToArray();
        }

        private void StateDeviceListChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                if (iEventStateChanges)
                {
                    // The snapshot is taken under the lock, but the settings fetch is queued so it
                    // runs in order with the other work on the task queue.
                    iStateSnapshot = new ExaktHubStateSnapshot(iState);
                    iTaskQueue.ScheduleTask(
                        () => iState.DeviceSettings(this.StateDeviceSettingsChanged));
                }
            }
        }

        /// <summary>
        /// Pairs every device in the current snapshot with its fetched settings text, or with null
        /// when the fetch returned nothing for that id, then rebuilds the device list. The event is
        /// raised after the lock is released, so handlers can call back into locked members.
        /// </summary>
        private void StateDeviceSettingsChanged(Dictionary<string, string> aDeviceSettings)
        {
            lock (iLock)
            {
                iDeviceSettings = new Dictionary<Device, string>();
                foreach (var d in iStateSnapshot.DeviceList.Devices)
                {
                    if (aDeviceSettings.ContainsKey(d.Id))
                    {
                        iDeviceSettings.Add(d, aDeviceSettings[d.Id]);
                    }
                    else
                    {
                        iDeviceSettings.Add(d, null);
                    }
                }
                this.RebuildDeviceList();
            }

            var deviceChangedH = EventDevicesChanged;
            if (deviceChangedH != null)
            {
                deviceChangedH(this, EventArgs.Empty);
            }
        }

        private void StateConfigurationChanged(object sender, EventArgs e)
        {
            EventHandler deviceListChangedH = null;

            lock (iLock)
            {
                if (iEventStateChanges)
                {
                    iStateSnapshot = new ExaktHubStateSnapshot(iState);

                    // Without fetched settings there is nothing to rebuild yet; the list is built
                    // when the first fetch arrives.
                    if (iDeviceSettings != null)
                    {
                        this.RebuildDeviceList();
                        deviceListChangedH = EventDevicesChanged;
                    }
                }
            }

            if (deviceListChangedH != null)
            {
                deviceListChangedH(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Feed changes rebuild even during a speaker test, using the snapshot from before the
        /// test, since this handler does not check iEventStateChanges.
        /// </summary>
        private void HandleChanged(object sender, EventArgs e)
        {
            EventHandler deviceListChangedH = null;

            lock (iLock)
            {
                if (iDeviceSettings != null)
                {
                    RebuildDeviceList();
                    deviceListChangedH = EventDevicesChanged;
                }
            }

            if (deviceListChangedH != null)
            {
                deviceListChangedH(this, EventArgs.Empty);
            }
        }

        private void RebuildDeviceList()
        {
            // Every caller holds the lock. Each device with usable settings becomes a sink: the
            // internal device only when it is the sole entry, and an external device only when the
            // snapshot's channel map has its id. With entries X/internal and Y the count is 2, so
            // X is logged as not in the channel map and left out, and Y is added if it is mapped.
            var devices = new List<IExaktDevice>();

            var exaktCompatibility = iExaktCompatibilityFeed.ExaktCompatability;

            foreach (var d in iDeviceSettings)
            {
                // Missing or empty settings, and settings that the DeviceSettings constructor
                // rejects, are logged and skipped rather than stopping the rebuild.
                if (string.IsNullOrEmpty(d.Value))
                {
                    UserLog.WriteLine(string.Format("ExaktHub: Failed to retrieve DeviceSettings for {0} ({1})", RoomName, d.Key.Id));
                    continue;
                }

                IDeviceSettings deviceSettings;
                try
                {
                    deviceSettings = new DeviceSettings(d.Value);
                }
                catch (Exception)
                {
                    UserLog.WriteLine(string.Format("ExaktHub: Invalid DeviceSettings for {0} ({1}): {2}", RoomName, d.Key.Id, d.Value));
                    continue;
                }

                // The count includes entries that were skipped above for bad settings.
                if (d.Key.Id.EndsWith(kExaktDeviceInternal) && iDeviceSettings.Count() == 1)
                {
                    UserLog.WriteLine(string.Format("ExaktHub: Added ExaktDeviceSinkInternal for {0} ({1}): {2}", RoomName, d.Key.Id, d.Value));
                    devices.Add(new ExaktDeviceSinkInternal(d.Key, deviceSettings, this));
                }
                else if (!d.Key.Id.EndsWith(kExaktDeviceInternal) &&
                         iStateSnapshot.ChannelMap.ContainsKey(d.Key.Id))
                {
                    UserLog.WriteLine(string.Format("ExaktHub: Added ExaktDeviceSinkExternal for {0} ({1}): {2}", RoomName, d.Key.Id, d.Value));
                    devices.Add(new ExaktDeviceSinkExternal(
                        d.Key, deviceSettings, this.iStateSnapshot.ChannelMap[d.Key.Id], this, exaktCompatibility));
                }
                else
                {
                    UserLog.WriteLine(string.Format("ExaktHub: {0} ({1}) not in channel map", RoomName, d.Key.Id));
                }
            }

            iDeviceList = devices.ToArray();
        }
    }
}
