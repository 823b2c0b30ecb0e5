/*
 * One external Exakt speaker on the setup screen: its identity, its current configuration (room
 * and user configuration, speakers and their channels, the Exakt channels it plays) and the user
 * configurations the compatibility feed offers for it. Messages change it through the sink on the
 * hub's task queue: "Channel" moves one speaker to another channel (SetChannels with the channels
 * of a configuration made by CreateConfiguration), "Configuration" reprograms it with the newest
 * room configuration of an offered user configuration. While a change is queued the device is
 * pending; each change of its state goes to the changed callback as its Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

using CyreTro.Xapp;

using Peldevio.ossExaktCompatibility;

namespace Peldevio.Konfig
{
    public class ExaktSetupDeviceSinkExternal : IExaktSetupDevice
    {
        /// <summary>
        /// Update runs last so that iDevice, iOffered and iUserConfigurations are set before Id or
        /// Json can be read. The link version kept here is the one every later Update uses to ask
        /// for offered room configurations.
        /// </summary>
        public ExaktSetupDeviceSinkExternal(IExaktDeviceSinkExternal aDevice, Action<JsonObject> aChanged, string aExaktLinkVersion, IExaktCompatability aExaktCompatibility, AssetManagerFeed aAssetManagerFeed, IExaktFirmwareCache aCache, IUpdateListener aUpdateListener)
        {
            iLock = new object();
            iChanged = aChanged;
            iExaktLinkVersion = aExaktLinkVersion;
            iAssetManagerFeed = aAssetManagerFeed;
            iCache = aCache;
            iUpdateListener = aUpdateListener;
            iMessage = string.Empty;

            Update(aDevice, aExaktCompatibility);
        }

        public string Id
        {
            get
            {
                lock (iLock)
                {
                    return iDevice.Id;
                }
            }
        }

        /// <summary>
        /// True while at least one message's task is queued or running; DeviceMessage counts up and
        /// the task's completion callback counts down.
        /// </summary>
        public bool HasPending
        {
            get
            {
                lock (iLock)
                {
                    return iPending > 0;
                }
            }
        }

        /// <summary>
        /// The cast throws InvalidCastException for a device that is not an external sink. Offered
        /// room configurations are gathered before the lock is taken, and only when a compatibility
        /// feed is present and supports the device's Pcas; otherwise no user configurations are
        /// offered. The three fields are then swapped together under the lock.
        /// </summary>
        public void Update(IExaktDevice aDevice, IExaktCompatability aExaktCompatibility)
        {
            var device = (IExaktDeviceSinkExternal)aDevice;
            var offered = new RoomConfiguration[0];
            if (aExaktCompatibility != null && aExaktCompatibility.IsSupported(device.Pcas))
            {
                offered = aExaktCompatibility.GetRoomConfigurations(iExaktLinkVersion, device.Pcas).ToArray();
            }

            lock (iLock)
            {
                iDevice = device;
                iOffered = offered;
                // Positions in this array are what Json reports as each configuration's Index and
                // what a Configuration message sends back.
                iUserConfigurations = new RoomConfigurator(offered).UserConfigurations.ToArray();
            }
        }

        /// <summary>
        /// Everything the task needs is worked out under the lock from the current device and
        /// configuration, then captured in the action, so a later Update does not change what a
        /// queued message does. Unknown names are logged and return before being counted as pending
        /// or reported.
        /// </summary>
        public void DeviceMessage(string aName, JObject aJson)
        {
            IExaktDeviceSinkExternal device;
            IExaktDeviceSinkExternalConfiguration configuration;
            RoomConfiguration roomConfiguration;
            Action action;

            lock (iLock)
            {
                device = iDevice;
                var current = device.Configuration;

                if (aName == "Channel")
                {
                    // The speaker's new channel, the others as they are.
                    Assert.Check(current.RoomConfiguration != null);
                    uint index = aJson["speaker"].Value<uint>();
                    var channel = (EUserChannel)Enum.Parse(typeof(EUserChannel), aJson["channel"].Value<string>());
                    // The speaker is matched by Index. If no speaker has that index, every channel
                    // stays as it was.
                    configuration = device.CreateConfiguration(current.RoomConfiguration, current.Speakers.Select(s => s.Index == index ? Speaker(s, channel) : s));
                    action = () => SetChannels(device, configuration.ExaktChannels);
                }
                else if (aName == "Configuration")
                {
                    // The newest room configuration of the chosen user configuration, with the
                    // speakers (or else the device itself) on the channels it allows.
                    var userConfiguration = iUserConfigurations[aJson["configuration"].Value<int>()];
                    // Picks the newest, by Date, of the offered room configurations that belong to
                    // the chosen user configuration.
                    roomConfiguration = iOffered.RoomConfigurations(userConfiguration).OrderByDescending(c => c.Date).First();
                    // A device that lists no speakers is treated as a single speaker with index 0,
                    // its own serial and the FrontLeft channel.
                    var speakers = current.Speakers.Length > 0 ? current.Speakers : new IExaktDeviceSinkExternalSpeaker[] { Speaker(0, device.Serial, EUserChannel.FrontLeft) };
                    // && binds tighter than ||, so Unknown always moves to FrontLeft, but Mono
                    // moves only when the chosen configuration has one channel. Example: a Mono
                    // speaker with a two-channel configuration stays Mono.
                    configuration = device.CreateConfiguration(roomConfiguration, speakers.Select(s => s.Channel == EUserChannel.Mono && userConfiguration.Channels == 1 || s.Channel == EUserChannel.Unknown ? Speaker(s, EUserChannel.FrontLeft) : s));
                    action = () =>
                    {
                        // One measurement set per speaker serial, made only for room
                        // configurations that require them.
                        var measurements = roomConfiguration.RequiresMeasurements()
                            ? configuration.Speakers.Select(s => (IExaktMeasurements)new ExaktMeasurements(roomConfiguration, s.SerialNumber)).ToArray()
                            : new IExaktMeasurements[0];
                        // Blocks inside the hub task on the cache's task for the room
                        // configuration. Each progress message from the reprogrammer is shown
                        // through SetMessage, and the channels are set only after Run returns.
                        var reprog = new ExaktReprogBitstreamCoefficientsAndEq(device, configuration, iCache.RoomConfiguration(roomConfiguration).Result, false,
                            measurements, iUpdateListener, (m, p) => SetMessage(m));
                        reprog.Run();
                        SetChannels(device, configuration.ExaktChannels);
                    };
                }
                else
                {
                    UserLog.WriteLine("ExaktSetupDeviceSinkExternal: unknown message " + aName);
                    return;
                }

                // Counted, with the old message cleared, in the same lock as the capture, so the
                // Json reported below already shows Pending unless the task has finished by then.
                iPending++;
                iMessage = string.Empty;
            }

            device.Hub.ScheduleTaskAndRefreshDevices(() =>
            {
                // A failure is logged and turned into a short message such as "Channel failed"; a
                // success clears the message. In both cases the exception stays inside the task.
                try
                {
                    action();
                    SetMessage(string.Empty);
                }
                catch (Exception e)
                {
                    UserLog.WriteLine("ExaktSetupDeviceSinkExternal: " + aName + " failed: " + e);
                    SetMessage(aName + " failed");
                }
            }, () =>
            {
                // Completion callback: lowers the pending count, then reports the device again.
                lock (iLock)
                {
                    iPending--;
                }
                iChanged(Json);
            }, aName == "Configuration");

            // Reported straight away so the pending state is visible before the task has run.
            iChanged(Json);
        }

        public JsonObject Json
        {
            get
            {
                // Built entirely under the lock so the snapshot is consistent with itself; every
                // caller passes it to iChanged only after releasing the lock.
                lock (iLock)
                {
                    var current = iDevice.Configuration;
                    var assetManager = iAssetManagerFeed.AssetManager;
                    // With no asset manager, Name falls back to the model and ImageUri to an empty
                    // string.
                    var product = assetManager != null ? assetManager.GetProductVariant(iDevice.Pcas) : null;

                    var speakers = new JsonArray<JsonObject>();
                    foreach (var s in current.Speakers)
                    {
                        var speaker = new JsonObject();
                        speaker.Add("Index", new JsonValueUint(s.Index));
                        speaker.Add("SerialNumber", new JsonValueString(s.SerialNumber));
                        speaker.Add("Channel", new JsonValueString(s.Channel.ToString()));
                        speakers.Add(speaker);
                    }

                    var channels = new JsonArray<JsonValueString>();
                    foreach (var c in current.ExaktChannels)
                    {
                        channels.Add(new JsonValueString(c.ToString()));
                    }

                    var configurations = new JsonArray<JsonObject>();
                    for (int i = 0; i < iUserConfigurations.Length; i++)
                    {
                        var configuration = UserConfigurationJson(iUserConfigurations[i], assetManager);
                        configuration.Add("Index", new JsonValueUint((uint)i));
                        // Current compares speaker type, channel count and stream id rather than
                        // references, so an equal configuration built elsewhere still counts as
                        // current.
                        configuration.Add("Current", new JsonValueBool(current.UserConfiguration != null && Same(current.UserConfiguration, iUserConfigurations[i])));
                        configurations.Add(configuration);
                    }

                    // Null when the device has no user configuration; otherwise it also carries
                    // the design name and the room configuration's date as a short date string.
                    IJson configured = new JsonValueNull();
                    if (current.UserConfiguration != null)
                    {
                        var json = UserConfigurationJson(current.UserConfiguration, assetManager);
                        json.Add("Design", new JsonValueString(current.RoomConfiguration.SpeakerDesign.Name));
                        json.Add("Date", new JsonValueString(current.RoomConfiguration.Date.ToShortDateString()));
                        configured = json;
                    }

                    var jsonObject = new JsonObject();
                    jsonObject.Add("Id", new JsonValueString(iDevice.Id));
                    jsonObject.Add("Serial", new JsonValueString(iDevice.Serial));
                    jsonObject.Add("Model", new JsonValueString(iDevice.Model));
                    jsonObject.Add("Name", new JsonValueString(product != null ? product.Name : iDevice.Model));
                    jsonObject.Add("ImageUri", new JsonValueString(product != null ? product.ImageUri : string.Empty));
                    jsonObject.Add("Fallback", new JsonValueBool(iDevice.Fallback));
                    jsonObject.Add("Pending", new JsonValueBool(iPending > 0));
                    jsonObject.Add("Message", new JsonValueString(iMessage));
                    jsonObject.Add("Configuration", configured);
                    jsonObject.Add("Speakers", speakers);
                    jsonObject.Add("Channels", channels);
                    jsonObject.Add("Configurations", configurations);
                    return jsonObject;
                }
            }
        }

        private static JsonObject UserConfigurationJson(UserConfiguration aUserConfiguration, IAssetManager aAssetManager)
        {
            var json = new JsonObject();
            // The display name comes from the asset manager's speaker variant, or is the model id
            // when there is no asset manager.
            json.Add("Name", new JsonValueString(aAssetManager != null ? aAssetManager.GetSpeakerVariant(aUserConfiguration.SpeakerTypeId).Name : aUserConfiguration.SpeakerTypeId.ModelId));
            json.Add("Manufacturer", new JsonValueString(aUserConfiguration.SpeakerTypeId.ManufacturerId));
            json.Add("SpeakerType", new JsonValueString(aUserConfiguration.SpeakerTypeId.ModelId));
            json.Add("Channels", new JsonValueUint(aUserConfiguration.Channels));
            json.Add("StreamId", new JsonValueString(aUserConfiguration.StreamId));
            return json;
        }

        private static bool Same(UserConfiguration aA, UserConfiguration aB)
        {
            return aA.SpeakerTypeId == aB.SpeakerTypeId && aA.Channels == aB.Channels && aA.StreamId == aB.StreamId;
        }

        /// <summary>
        /// Both overloads build a new speaker object and leave the one passed in unchanged.
        /// </summary>
        private static IExaktDeviceSinkExternalSpeaker Speaker(IExaktDeviceSinkExternalSpeaker aSpeaker, EUserChannel aChannel)
        {
            return Speaker(aSpeaker.Index, aSpeaker.SerialNumber, aChannel);
        }

        private static IExaktDeviceSinkExternalSpeaker Speaker(uint aIndex, string aSerialNumber, EUserChannel aChannel)
        {
            return new ExaktDeviceSinkExternal.ExaktDeviceSinkExternalConfiguration.Speaker(aIndex, aSerialNumber, aChannel);
        }

        /// <summary>
        /// Returns after the device's callback or after 30000 ms, whichever comes first, and the
        /// caller cannot tell which happened.
        /// </summary>
        private static void SetChannels(IExaktDeviceSinkExternal aDevice, IEnumerable<EExaktChannel> aChannels)
        {
            var done = new ManualResetEvent(false);
            aDevice.SetChannels(aChannels, () => done.Set());
            done.WaitOne(30000);
        }

        /// <summary>
        /// The message is stored under the lock and reported after the lock is released; Json then
        /// takes the lock again.
        /// </summary>
        private void SetMessage(string aMessage)
        {
            lock (iLock)
            {
                iMessage = aMessage;
            }
            iChanged(Json);
        }

        /// <summary>
        /// Guards the device, the offered and user configurations, the pending count and the
        /// message.
        /// </summary>
        private object iLock;
        private IExaktDeviceSinkExternal iDevice;
        private RoomConfiguration[] iOffered;
        private UserConfiguration[] iUserConfigurations;
        private uint iPending;
        private string iMessage;

        private Action<JsonObject> iChanged;
        private string iExaktLinkVersion;
        private AssetManagerFeed iAssetManagerFeed;
        private IExaktFirmwareCache iCache;
        private IUpdateListener iUpdateListener;
    }
}
