/*
 * The room optimisation screen: the optimiser of the selected player's Exakt speakers, its state
 * sent on every change, and every optimiser command taken from the page (command name, value text:
 * JSON for parameters, filters and submissions; an id, description or zip path otherwise; Export
 * takes {"Filename": ..., "Ids": [...]}). The saved settings are sent as "Settings", each
 * setting's JSON newest first, whenever they change.
 */
using System;
using System.Linq;
using CyreTro.Xapp;
using Newtonsoft.Json.Linq;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Keeps one optimiser at a time, created from the main page's selection whenever it changes,
    /// and forwards its state to the page on each of its change events. Two locks share the work:
    /// iLock guards the current optimiser reference and the building of the settings list, while
    /// iSendLock puts state sends in order. Commands from a session go to whichever optimiser is
    /// current when they arrive, and are dropped when there is none.
    /// </summary>
    public class OptimisationPage : Page
    {
        /// <summary>
        /// Guards iOptimiser and the building and sending of the settings list.
        /// </summary>
        private readonly object iLock;
        // Held while the optimiser's state is read and sent (Send only queues), so no older one
        // arrives last; not iLock, which a settings change may want while the optimiser is busy.
        private readonly object iSendLock;
        private readonly MainPage iMainPage;
        private readonly IExaktOptimisationSettingsManager iSettingsManager;
        /// <summary>
        /// Null while the selected item is not a CyreTro player.
        /// </summary>
        private IExaktOptimiser iOptimiser;

        public OptimisationPage(string aViewFolder, MainPage aMainPage, IExaktOptimisationSettingsManager aSettingsManager)
            : base("optimisation", aViewFolder)
        {
            iLock = new object();
            iSendLock = new object();
            iMainPage = aMainPage;
            iSettingsManager = aSettingsManager;
            iSettingsManager.SettingsChanged += (s, e) => SendSettings(Send);
            iMainPage.EventSelectedChanged += SelectedChanged;
            // Called once here, so the page starts with the optimiser of whatever is already
            // selected and sends its state at once.
            SelectedChanged(this, EventArgs.Empty);
        }

        public IExaktOptimiser Optimiser
        {
            get
            {
                lock (iLock)
                {
                    return iOptimiser;
                }
            }
        }

        public override void OnActivated(Session aSession)
        {
            lock (iSendLock)
            {
                var optimiser = Optimiser;
                // A new session gets the current state, or JSON null when no player is selected,
                // and then the saved settings, both sent only to that session.
                aSession.Send("Optimisation", optimiser == null ? (IJson)new JsonValueNull() : optimiser.Json);
            }
            SendSettings(aSession.Send);
        }

        private void SendSettings(Action<string, IJson> aSend)
        {
            var settings = new JsonArray<JsonObject>();
            // The list is built and sent inside iLock, so two settings changes cannot interleave
            // their sends.
            lock (iLock)
            {
                foreach (var setting in iSettingsManager.Settings)
                {
                    settings.Add(setting.Json());
                }
                aSend("Settings", settings);
            }
        }

        public override void OnReceive(Session aSession, string aName, string aValue)
        {
            var o = Optimiser;
            // Commands that arrive while no optimiser exists are dropped.
            if (o == null)
            {
                return;
            }
            // A name not listed here is ignored.
            switch (aName)
            {
                // bool.Parse accepts only "true" or "false", in any case; any other text throws a
                // FormatException here.
                case "SetEnabled": o.SetEnabled(bool.Parse(aValue)); break;
                case "SetParameters": o.SetParameters(JObject.Parse(aValue)); break;
                case "CalculateFilters": o.CalculateFilters(); break;
                case "DiscardParameters": o.DiscardParameters(); break;
                case "SetFilters": o.SetFilters(JArray.Parse(aValue)); break;
                case "New": o.New(); break;
                case "Load": o.Load(aValue); break;
                case "ImportFromSystem": o.ImportFromSystem(aValue); break;
                case "Save": o.Save(); break;
                case "SaveAs": o.SaveAs(aValue); break;
                case "Discard": o.Discard(); break;
                case "Delete": o.Delete(aValue); break;
                case "Import": o.Import(aValue); break;
                case "Export":
                    // For {"Filename": "rooms.zip", "Ids": ["a", "b"]} this calls
                    // Export("rooms.zip", ["a", "b"]), with each id token cast to string.
                    var export = JObject.Parse(aValue);
                    o.Export((string)export["Filename"], export["Ids"].Select(i => (string)i));
                    break;
                case "Undo": o.Undo(); break;
                case "Redo": o.Redo(); break;
                case "SubmitSpeakerInfo": o.SubmitSpeakerInfo(JObject.Parse(aValue)); break;
                case "SubmitEmailInfo": o.SubmitEmailInfo(JObject.Parse(aValue)); break;
                case "SyncSystem": o.SyncSystem(); break;
                case "OfflineRefresh": o.OfflineRefresh(); break;
            }
        }

        private void SelectedChanged(object sender, EventArgs e)
        {
            var player = iMainPage.Selected as CpDeviceRecognisedCyreTro;
            // CreateExaktOptimiser runs outside the lock; only the swap of the reference and its
            // event subscription is locked, so the old optimiser is unhooked before the new one is
            // hooked.
            IExaktOptimiser optimiser = (player == null) ? null : player.CreateExaktOptimiser();
            lock (iLock)
            {
                if (iOptimiser != null)
                {
                    iOptimiser.EventChanged -= OptimiserChanged;
                }
                iOptimiser = optimiser;
                if (iOptimiser != null)
                {
                    iOptimiser.EventChanged += OptimiserChanged;
                }
            }
            // Runs after the lock is released; with no player selected it sends JSON null, so the
            // page clears its state.
            OptimiserChanged(this, EventArgs.Empty);
        }

        private void OptimiserChanged(object sender, EventArgs e)
        {
            lock (iSendLock)
            {
                // The event may come from an optimiser that has just been replaced, so the state
                // sent is re-read from the current one and not taken from the sender.
                var optimiser = Optimiser;
                Send("Optimisation", optimiser == null ? (IJson)new JsonValueNull() : optimiser.Json);
            }
        }
    }
}
