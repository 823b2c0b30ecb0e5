/*
 * The Exakt setup screen: the ExaktSetup of the player selected on the main page, made anew when
 * the selection (or its hub) changes. Its devices and hub state go to every session as they come
 * ("DeviceAdded", "DeviceUpdated", "DeviceRemoved", "HubChanged"; a new session gets them all),
 * and the sessions' commands go to it: "DeviceMessage" (a JSON object with the message's "name"
 * and the "deviceId"), "StartSpeakerTest" ({"deviceId", "inputChannel"}), "StopSpeakerTest",
 * "OfflineRefresh" and "FeedRefresh".
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class SetupPage : Page, IExaktSetupListener, IDisposable
    {
        /// <summary>
        /// iSetupLock guards the setup and is taken before the setup's own lock; iLock guards only
        /// the state kept for new sessions, which the setup's callbacks update.
        /// </summary>
        private readonly object iSetupLock;
        private readonly object iLock;
        private readonly MainPage iMainPage;
        private readonly Dictionary<string, JsonObject> iDevices;
        private IJson iHub;
        private IExaktHub iSetupHub;
        private IExaktSetup iSetup;

        public SetupPage(string aViewFolder, MainPage aMainPage)
            : base("setup", aViewFolder)
        {
            iSetupLock = new object();
            iLock = new object();
            iMainPage = aMainPage;
            iDevices = new Dictionary<string, JsonObject>();
            iHub = new JsonValueNull();

            iMainPage.EventSelectedChanged += SelectedChanged;
            SelectedChanged(this, EventArgs.Empty);
        }

        public override void OnActivated(Session aSession)
        {
            lock (iLock)
            {
                foreach (var device in iDevices.Values)
                {
                    aSession.Send("DeviceAdded", device);
                }
                aSession.Send("HubChanged", iHub);
            }
        }

        public override void OnReceive(Session aSession, string aName, string aValue)
        {
            lock (iSetupLock)
            {
                if (iSetup == null)
                {
                    return;
                }

                switch (aName)
                {
                    case "DeviceMessage":
                        var json = JObject.Parse(aValue);
                        iSetup.DeviceMessage(json["name"].Value<string>(), json);
                        break;
                    case "StartSpeakerTest":
                        iSetup.StartSpeakerTest(JObject.Parse(aValue));
                        break;
                    case "StopSpeakerTest":
                        iSetup.StopSpeakerTest();
                        break;
                    case "OfflineRefresh":
                        iSetup.OfflineRefresh();
                        break;
                    case "FeedRefresh":
                        iSetup.FeedRefresh();
                        break;
                }
            }
        }

        public void HubChanged(JsonObject aJson)
        {
            lock (iLock)
            {
                iHub = aJson;
                Send("HubChanged", aJson);
            }
        }

        public void DeviceAdded(JsonObject aJson)
        {
            DeviceChanged("DeviceAdded", aJson);
        }

        public void DeviceUpdated(JsonObject aJson)
        {
            DeviceChanged("DeviceUpdated", aJson);
        }

        public void DeviceRemoved(JsonObject aJson)
        {
            lock (iLock)
            {
                iDevices.Remove(((JsonValueString)aJson["Id"]).Value);
                Send("DeviceRemoved", aJson);
            }
        }

        public void Dispose()
        {
            iMainPage.EventSelectedChanged -= SelectedChanged;
            SetSetup(null);
        }

        private void DeviceChanged(string aName, JsonObject aJson)
        {
            lock (iLock)
            {
                iDevices[((JsonValueString)aJson["Id"]).Value] = aJson;
                Send(aName, aJson);
            }
        }

        private void SelectedChanged(object sender, EventArgs e)
        {
            var selected = iMainPage.Selected as CpDeviceRecognisedCyreTro;
            SetSetup(selected);
        }

        private void SetSetup(CpDeviceRecognisedCyreTro aSelected)
        {
            lock (iSetupLock)
            {
                IExaktHub hub = aSelected != null ? aSelected.Hub : null;
                if (hub == iSetupHub)
                {
                    return;
                }

                if (iSetup != null)
                {
                    iSetup.Dispose();
                }

                iSetupHub = hub;
                iSetup = aSelected != null ? aSelected.CreateExaktSetup() : null;
                if (iSetup != null)
                {
                    iSetup.SetListener(this);
                }
                else
                {
                    lock (iLock)
                    {
                        iHub = new JsonValueNull();
                        Send("HubChanged", iHub);
                    }
                }
            }
        }
    }
}
