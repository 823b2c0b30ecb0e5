/*
 * The update screen: the software updates of the player selected on the main page, followed by a
 * CpDeviceUpdate made when another player is selected. Every session gets "Updaters", the JSON of
 * each updater (progress, message, new version, release notes, stable and Konfig-too-old flags,
 * status); an update that completed stays listed until its OK. The sessions' commands: "Update"
 * ({"Id", "PrivacyDetails"}) starts one, "SetParameter" ({"Id", "Key", "Value"}, as "do1" for the
 * choice of an incompatible pair) sets one of its parameters, "UpdateOk" ({"Id"}) acknowledges
 * its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class UpdatePage : Page, IDisposable
    {
        private readonly object iLock;
        private readonly MainPage iMainPage;
        private readonly VersionInfoReader iVersionInfoReader;
        private readonly IFirmwareCache iFirmwareCache;
        private readonly ICache iCache;
        /// <summary>
        /// The last JSON of each update that completed, until its OK.
        /// </summary>
        private readonly Dictionary<string, JsonObject> iCompleted;
        private readonly List<IUpdater> iUpdaters;
        private CpDeviceUpdate iUpdate;
        private string iUdn;

        public UpdatePage(string aViewFolder, MainPage aMainPage, VersionInfoReader aVersionInfoReader, IFirmwareCache aFirmwareCache, ICache aCache)
            : base("update", aViewFolder)
        {
            iLock = new object();
            iMainPage = aMainPage;
            iVersionInfoReader = aVersionInfoReader;
            iFirmwareCache = aFirmwareCache;
            iCache = aCache;
            iCompleted = new Dictionary<string, JsonObject>();
            iUpdaters = new List<IUpdater>();

            iMainPage.EventSelectedChanged += SelectedChanged;
            SelectedChanged(this, EventArgs.Empty);
        }

        // Each state is sent under the lock (Send only queues), so no older one arrives last.
        public override void OnActivated(Session aSession)
        {
            lock (iLock)
            {
                aSession.Send("Updaters", Json());
            }
        }

        public override void OnReceive(Session aSession, string aName, string aValue)
        {
            if (aName != "Update" && aName != "SetParameter" && aName != "UpdateOk")
            {
                return;
            }

            JObject json = JObject.Parse(aValue);
            string id = (string)json["Id"];
            lock (iLock)
            {
                if (aName == "UpdateOk" && iCompleted.Remove(id))
                {
                    UpdatersChanged(this, EventArgs.Empty);
                }
                else if (iUpdate != null)
                {
                    // The player's updaters now, as a re-check may have replaced those last sent.
                    iUpdate.Updater(id, updater =>
                    {
                        if (aName == "Update")
                        {
                            updater.Update((string)json["PrivacyDetails"]);
                        }
                        else if (aName == "SetParameter")
                        {
                            updater.SetParameter((string)json["Key"], (string)json["Value"]);
                        }
                        else
                        {
                            updater.UpdateOkClicked();
                        }
                    });
                }
            }
        }

        public void Dispose()
        {
            iMainPage.EventSelectedChanged -= SelectedChanged;
            SetUpdate(null);
        }

        private void SelectedChanged(object sender, EventArgs e)
        {
            var selected = iMainPage.Selected as CpDeviceRecognisedCyreTro;
            if (selected != null && selected.Udn != iUdn)
            {
                SetUpdate(selected);
            }
        }

        private void SetUpdate(CpDeviceRecognisedCyreTro aSelected)
        {
            lock (iLock)
            {
                if (iUpdate != null)
                {
                    iUpdate.EventChanged -= UpdatersChanged;
                    iUpdate.Dispose();
                }
                iUdn = aSelected == null ? null : aSelected.Udn;
                iUpdate = aSelected == null ? null : aSelected.CreateUpdate(iVersionInfoReader, iFirmwareCache, iCache);
                iCompleted.Clear();
                if (iUpdate != null)
                {
                    iUpdate.EventChanged += UpdatersChanged;
                }
            }
            UpdatersChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Follows the updaters the player has now.
        /// </summary>
        private void UpdatersChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                IUpdater[] updaters = iUpdate == null ? new IUpdater[0] : iUpdate.Updaters.ToArray();
                foreach (var u in iUpdaters.Except(updaters))
                {
                    u.Changed -= UpdaterChanged;
                }
                foreach (var u in updaters.Except(iUpdaters))
                {
                    u.Changed += UpdaterChanged;
                }
                iUpdaters.Clear();
                iUpdaters.AddRange(updaters);
                Send("Updaters", Json());
            }
        }

        private void UpdaterChanged(object sender, EventArgs e)
        {
            var updater = (IUpdater)sender;
            lock (iLock)
            {
                if (updater.Status == EUpdaterStatus.Complete)
                {
                    iCompleted[updater.Id] = updater.Json;
                }
                Send("Updaters", Json());
            }
        }

        private JsonArray<JsonObject> Json()
        {
            var json = new JsonArray<JsonObject>();
            lock (iLock)
            {
                foreach (var completed in iCompleted.Values)
                {
                    json.Add(completed);
                }
                foreach (var u in iUpdaters.Where(u => !iCompleted.ContainsKey(u.Id)))
                {
                    json.Add(u.Json);
                }
            }
            return json;
        }
    }
}
