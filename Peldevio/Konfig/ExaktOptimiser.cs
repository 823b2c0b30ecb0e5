/*
 * Runs a room-optimisation editing session for a hub's speakers and reports its state to a UI as
 * JSON. ExaktOptimiser rebuilds its hub wrapper and type catalogues each time the device list
 * changes. It holds one OptimisationDocumentEditor, which it restores from the saved settings or
 * creates on request, and sends UI commands to that editor. After each change it raises
 * EventChanged so the UI reads Json again. OptimisationDocumentEditor keeps the working document
 * with its undo history, plus an optional temporary parameter document with its own history, which
 * CalculateFilters promotes into the working document. Shared state is guarded by iLock, and
 * events are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;
using Xamarin;
using CyreTro.Xapp;

using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktOptimisation;
using Peldevio.ossExaktXml;

namespace Peldevio
{
    namespace Konfig
    {
        /// <summary>
        /// Fronts one hub's optimisation for the UI; every method that reads or replaces the hub,
        /// editor or catalogues takes iLock first.
        /// </summary>
        public class ExaktOptimiser : IExaktOptimiser
        {
            /// <summary>
            /// Guards iHub, iDocumentEditor, the catalogues and the offline-refresh flag, which are
            /// reached from UI calls and from hub and network events.
            /// </summary>
            readonly object iLock;
            readonly ExaktCompatabilityFeed iExaktCompatibilityFeed;

            readonly IExaktFirmwareCache iCache;
            readonly AssetManagerFeed iAssetManagerFeed;
            readonly IExaktOptimisationSettingsManager iSettingsManager;
            readonly IExaktOptimisationUiSettingsManager iUiSettingsManager;
            readonly IUpdateListener iUpdateListener;
            readonly INcsi iNcsi;

            /// <summary>
            /// Rebuilt on every accepted device-list change; null until an asset manager and
            /// compatibility data are both available.
            /// </summary>
            ExaktOptimiserHub iHub;
            IAssetManager iAssetManager;
            SpaceConfigurator iSpaceConfigurator;
            OptimisationSurfaceTypes iSurfaceTypes;
            OptimisationSpeakerTypes iSpeakerTypes;
            /// <summary>
            /// While true, DeviceListChanged ignores hub events, so the hub and editor are not
            /// rebuilt during a firmware update in SetEnabled or SyncSystem; the update's
            /// completion callback clears it.
            /// </summary>
            bool iStopEventing;

            /// <summary>
            /// True between OfflineRefresh starting and the connectivity refresh callback; reported
            /// in the offline JSON so the UI can show progress.
            /// </summary>
            bool iOfflineRefreshing;

            /// <summary>
            /// Null means no document is open; the Json getter then reports "unrecognised" or
            /// "unoptimised" depending on whether the system holds an optimisation.
            /// </summary>
            OptimisationDocumentEditor iDocumentEditor;

            /// <summary>
            /// The hub is used only to subscribe and for the first device-list pass; later passes
            /// take the hub from the event sender.
            /// </summary>
            public ExaktOptimiser(IExaktHub aHub, ExaktCompatabilityFeed aExaktCompatibilityFeed, IExaktFirmwareCache aCache, AssetManagerFeed aAssetManagerFeed, IExaktOptimisationSettingsManager aSettingsManager, IExaktOptimisationUiSettingsManager aUiSettingsManager, IUpdateListener aUpdateListener, INcsi aNcsi)
            {
                iLock = new object();
                iExaktCompatibilityFeed = aExaktCompatibilityFeed;

                iCache = aCache;
                iAssetManagerFeed = aAssetManagerFeed;
                iSettingsManager = aSettingsManager;
                iUiSettingsManager = aUiSettingsManager;
                iUpdateListener = aUpdateListener;
                iNcsi = aNcsi;

                iHub = null;
                iAssetManager = null;
                iSpaceConfigurator = null;
                iSurfaceTypes = null;
                iSpeakerTypes = null;
                iStopEventing = false;

                iDocumentEditor = null;

                aHub.EventDevicesChanged += DeviceListChanged;
                iNcsi.ConnectionStatusChanged += NcsiStatusChanged;
                // the hub's devices so far: the next change may be long in coming
                DeviceListChanged(aHub, EventArgs.Empty);
            }

            /// <summary>
            /// Chooses one UI state in priority order: a connection or offline-ready hub is
            /// required, then a missing hub, fallback mode, pending updates, a newer required
            /// Konfig version, no devices, disabled optimisation, no open document, and finally the
            /// full document view.
            /// </summary>
            public JsonObject Json
            {
                get
                {
                    lock (iLock)
                    {
                        // Offline, the UI can still work when the hub reports that everything it
                        // needs is in the firmware cache; otherwise the "offline" state at the end
                        // is returned.
                        if (iNcsi.Status == ENetworkConnectivityStatus.Online || (iHub != null && iHub.OfflineReady(iCache)))
                        {
                            // Online but no hub yet, which happens until DeviceListChanged has had
                            // both an asset manager and compatibility data.
                            if (iHub == null)
                            {
                                return new JsonObject()
                                {
                                    { "type", new JsonValueString("retrieving") },
                                    { "msg", new JsonValueString("Retrieving optimisation information... Please wait...") }
                                };
                            }

                            if (iHub.Fallback)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("error") },
                                    { "msg", new JsonValueString("Optimisation cannot be applied while Exakt devices are in fallback mode") }
                                };
                            }

                            if (iHub.RequiresUpdate)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("error") },
                                    { "msg", new JsonValueString("Before optimisation can be performed, please ensure all your Exakt devices are correctly configured and up to date") }
                                };
                            }

                            if (iHub.MinKonfigVersion != null)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("minkonfigversion") },
                                    { "minkonfigversion", new JsonValueString(iHub.MinKonfigVersion) }
                                };
                            }
                            else if (!iHub.HasDevices)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("info") },
                                    { "msg", new JsonValueString("No speakers found...") }
                                };
                            }
                            else if (!iHub.OptimisationConfiguration.Enabled)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("disabled") }
                                };
                            }
                            else if (iDocumentEditor == null && iHub.Optimisation != null)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("unrecognised") }
                                };
                            }
                            else if (iDocumentEditor == null)
                            {
                                return new JsonObject
                                {
                                    { "type", new JsonValueString("unoptimised") }
                                };
                            }
                            else
                            {
                                // The document view combines the editor's current document (the
                                // pending parameter document if there is one), surface types,
                                // speaker types, undo/redo availability and the saved-setting
                                // state.
                                var json = new JsonObject
                                {
                                    { "type", new JsonValueString("document") },

                                    { "document", iDocumentEditor.Json },

                                    { "surfaceTypes", iSurfaceTypes.Json }
                                };

                                iSpeakerTypes.AddToJson(json);

                                json.Add("AllowUndo", new JsonValueBool(iDocumentEditor.UndoAllowed));
                                json.Add("AllowRedo", new JsonValueBool(iDocumentEditor.RedoAllowed));

                                JsonObject currentSettingJson;
                                // "saved" tells whether the document is tied to a stored setting;
                                // "modified" compares the document with that setting, or with a
                                // blank document when there is none.
                                if (iDocumentEditor.Settings != null)
                                {
                                    currentSettingJson = iDocumentEditor.Settings.Json();
                                    currentSettingJson.Add("saved", new JsonValueBool(true));
                                }
                                else
                                {
                                    currentSettingJson = new JsonObject();
                                    currentSettingJson.Add("saved", new JsonValueBool(false));
                                }
                                currentSettingJson.Add("modified", new JsonValueBool(iDocumentEditor.Modified));
                                json.Add("currentSettings", currentSettingJson);

                                json.Add("room", new JsonValueString(iHub.Room));
                                // Synced only when the hub's serialised optimisation equals the
                                // editor's XML exactly, so a pending parameter edit also makes the
                                // system unsynced.
                                json.Add("systemSynced", new JsonValueBool(iHub.Optimisation != null && Serialiser.Serialise(iHub.Optimisation) == iDocumentEditor.Xml));
                                json.Add("lastSyncedOn", new JsonValueString(iHub.OptimisationDate));
                                json.Add("maxNonZeroFilters", new JsonValueUint(25u));
                                return json;
                            }
                        }

                        return new JsonObject
                            {
                                { "type", new JsonValueString("offline") },
                                { "offlineRefreshing", new JsonValueBool(iOfflineRefreshing) }
                            };
                    }
                }
            }

            /// <summary>
            /// Switches optimisation on or off on the devices and waits for the update to finish;
            /// device-list events are held off for the whole update.
            /// </summary>
            public void SetEnabled(bool aEnabled)
            {
                ExaktOptimiserHub hub;
                lock (iLock)
                {
                    // The hub is read under the lock, but the long update runs outside it so Json
                    // and the other commands do not block while devices are written.
                    hub = iHub;
                    iStopEventing = true;
                }

                try
                {
                    // The first task yields the update routine; calling it with the listener and a
                    // completion callback starts the update, and the callback lets device-list
                    // events through again.
                    var task = hub.CreateUpdater(aEnabled, iCache);
                    task.Wait();
                    task.Result(iUpdateListener, () => { iStopEventing = false; }).Wait();
                }
                catch (Exception)
                {
                    // On failure the flag is cleared here, since the completion callback may never
                    // run; the hub's current optimisation is logged before the exception is passed
                    // on.
                    iStopEventing = false;
                    string xml = hub.Optimisation != null ? Serialiser.Serialise(hub.Optimisation) : string.Empty;
                    UserLog.WriteLine("ExaktOptimiser.SetEnabled throw: " + xml);
                    throw;
                }
            }

            /// <summary>
            /// Parameter edits go to the editor's temporary parameter document, so they can be
            /// dropped with DiscardParameters until CalculateFilters promotes them.
            /// </summary>
            public void SetParameters(JObject aJson)
            {
                lock (iLock)
                {
                    iDocumentEditor.SetParameters(aJson, iSpaceConfigurator);
                }
                // Raised after the lock is released, so handlers that read Json take the lock
                // themselves and do not run while this thread still holds it.
                Changed();
            }

            public void CalculateFilters()
            {
                lock (iLock)
                {
                    // A calculator is built from the current catalogues on each call, so it uses
                    // the surface and speaker data from the latest device-list pass.
                    OptimisationCalculator calculator = new OptimisationCalculator(iSpaceConfigurator, iSurfaceTypes, iCache);
                    iDocumentEditor.CalculateFilters(calculator);
                }
                Changed();
            }

            public void DiscardParameters()
            {
                lock (iLock)
                {
                    iDocumentEditor.DiscardParameters();
                }
                Changed();
            }

            public void SetFilters(JArray aJson)
            {
                lock (iLock)
                {
                    iDocumentEditor.SetFilters(aJson);
                }
                Changed();
            }

            /// <summary>
            /// Opens a blank document for the current speakers with no saved setting, and records
            /// the empty settings id for this hub so no setting is restored later.
            /// </summary>
            public void New()
            {
                lock (iLock)
                {
                    iDocumentEditor = new OptimisationDocumentEditor(iHub.Speakers);

                    UpdateUiSettings();
                }
                Changed();
            }

            public void Load(string aId)
            {
                lock (iLock)
                {
                    // First throws if no saved setting has this id, so the open document and the
                    // UI settings stay unchanged.
                    var setting = iSettingsManager.Settings.First(s => s.Id.ToString() == aId);
                    iDocumentEditor = new OptimisationDocumentEditor(setting, iHub.Speakers);

                    UpdateUiSettings();
                }
                Changed();
            }

            /// <summary>
            /// Stores what the system currently holds as a new saved setting with the given
            /// description and opens it; without a system optimisation, a blank document is saved
            /// in its place.
            /// </summary>
            public void ImportFromSystem(string aDescription)
            {
                lock (iLock)
                {
                    if (iHub.Optimisation != null)
                    {
                        string xml = Serialiser.Serialise(iHub.Optimisation);
                        // The hardware description comes from the optimisation's own parameters,
                        // not from the editor, because the editor is only replaced after this
                        // save.
                        string hardwareDescription = iHub.HardwareDescription(iHub.Optimisation.Parameters);
                        var setting = iSettingsManager.Save(iHub.Room, aDescription, hardwareDescription, xml);

                        iDocumentEditor = new OptimisationDocumentEditor(setting, iHub.Speakers);
                    }
                    else
                    {
                        iDocumentEditor = new OptimisationDocumentEditor(iHub.Speakers);
                        iDocumentEditor.Settings = iSettingsManager.Save(iHub.Room, aDescription, iHub.HardwareDescription(iDocumentEditor.RoomParameters), iDocumentEditor.Xml);
                    }

                    UpdateUiSettings();
                }
                Changed();
            }

            /// <summary>
            /// Replaces the open document's saved setting with a new one under the same
            /// description; it needs a document that already has a saved setting.
            /// </summary>
            public void Save()
            {
                lock (iLock)
                {
                    IExaktOptimisationSetting savedSetting = iDocumentEditor.Settings;
                    // The new setting is saved before the old one is deleted, so a failing save
                    // leaves the old setting in place.
                    iDocumentEditor.Settings = iSettingsManager.Save(iHub.Room, savedSetting.Description, iHub.HardwareDescription(iDocumentEditor.RoomParameters), iDocumentEditor.Xml);
                    iSettingsManager.Delete(savedSetting); // Remove old setting.

                    UpdateUiSettings();
                }
                Changed();
            }

            /// <summary>
            /// Saves the document as an additional setting and ties the editor to it; any setting
            /// the document had before stays in the store.
            /// </summary>
            public void SaveAs(string aDescription)
            {
                lock (iLock)
                {
                    iDocumentEditor.Settings = iSettingsManager.Save(iHub.Room, aDescription, iHub.HardwareDescription(iDocumentEditor.RoomParameters), iDocumentEditor.Xml);

                    UpdateUiSettings();
                }
                Changed();
            }

            /// <summary>
            /// Reverts to the saved setting, or to a blank document when unsaved; the new editor
            /// starts with a fresh undo history and no parameter document.
            /// </summary>
            public void Discard()
            {
                lock (iLock)
                {
                    if (iDocumentEditor.Settings != null)
                    {
                        iDocumentEditor = new OptimisationDocumentEditor(iDocumentEditor.Settings, iHub.Speakers);
                    }
                    else
                    {
                        iDocumentEditor = new OptimisationDocumentEditor(iHub.Speakers);
                    }
                }
                Changed();
            }

            public bool Modified
            {
                get
                {
                    lock (iLock)
                    {
                        return iDocumentEditor != null && iDocumentEditor.Modified;
                    }
                }
            }

            /// <summary>
            /// Deletes a stored setting by id; if it is the open document's setting, the document
            /// stays open but becomes unsaved, and the hub's remembered settings id is cleared.
            /// </summary>
            public void Delete(string aId)
            {
                lock (iLock)
                {
                    if (iDocumentEditor != null && iDocumentEditor.Settings != null)
                    {
                        if (iDocumentEditor.Settings.Id.ToString() == aId)
                        {
                            iDocumentEditor.Settings = null;
                            UpdateUiSettings();
                        }
                    }
                    iSettingsManager.Delete(aId);
                }
                Changed();
            }

            /// <summary>
            /// The import goes only to the settings store; the open document is not changed, but
            /// listeners are told because the list of settings may have grown.
            /// </summary>
            public void Import(string aFilename)
            {
                lock (iLock)
                {
                    iSettingsManager.Import(aFilename);
                }
                Changed();
            }

            /// <summary>
            /// No change event, because exporting does not alter the store or the document.
            /// </summary>
            public void Export(string aFilename, IEnumerable<string> aIds)
            {
                lock (iLock)
                {
                    iSettingsManager.Export(aFilename, aIds);
                }
            }

            public void Undo()
            {
                lock (iLock)
                {
                    iDocumentEditor.Undo();
                }
                Changed();
            }

            public void Redo()
            {
                lock (iLock)
                {
                    iDocumentEditor.Redo();
                }
                Changed();
            }

            public void SubmitSpeakerInfo(JObject aJson)
            {
                iHub.ReportAdditionalInfo(aJson);
            }

            public void SubmitEmailInfo(JObject aJson)
            {
                iHub.ReportEmailInfo(aJson);
            }

            /// <summary>
            /// Writes the current document to the devices, waits for the update, then records an
            /// "Optimise" analytics event with the technology and the first room speaker's variant
            /// name.
            /// </summary>
            public void SyncSystem()
            {
                ExaktOptimiserHub hub;
                string docXml;
                string configuration;
                string speaker;
                lock (iLock)
                {
                    hub = iHub;
                    docXml = iDocumentEditor.Xml;
                    iStopEventing = true;

                    // "Space+" marks a system with Exakt devices; the speaker name needs at least
                    // one speaker in the room parameters, because First throws on an empty list.
                    configuration = iHub.HasExaktDevices ? "Space+" : "Space";
                    var roomSpeaker = iDocumentEditor.RoomParameters.Speakers.First();
                    // Everything needed after the lock is released is captured here, so the update
                    // and the tracking do not read shared fields that a device-list change could
                    // replace.
                    speaker = iAssetManager.GetSpeakerVariant(new SpeakerTypeId(roomSpeaker.ManufacturerId, roomSpeaker.ModelId)).Name;
                }

                try
                {
                    var task = hub.CreateUpdater(docXml, iCache);
                    task.Wait();
                    task.Result(iUpdateListener, () => { iStopEventing = false; }).Wait();
                }
                catch (Exception)
                {
                    // As in SetEnabled, the flag is cleared by hand on failure and the document
                    // XML that was being sent is logged before rethrowing.
                    iStopEventing = false;
                    UserLog.WriteLine("ExaktOptimiser.SyncSystem throw: " + docXml);
                    throw;
                }

                // Reached only after the update has completed without an exception.
                Insights.Track("Optimise", new Dictionary<string, string>() { { "Technology", configuration } , {"Speaker", speaker } });
                Changed();
            }

            /// <summary>
            /// Asks the connectivity monitor to check again; the first event shows the refreshing
            /// state and the callback's event clears it, so the UI sees two changes.
            /// </summary>
            public void OfflineRefresh()
            {
                lock (iLock)
                {
                    // Only one refresh may be in progress; a second call before the callback runs
                    // fails this check.
                    Assert.Check(iOfflineRefreshing == false);
                    iOfflineRefreshing = true;
                }
                Changed();

                // The callback may run on another thread, so the flag is changed again under the
                // lock.
                iNcsi.Refresh(() =>
                    {
                        lock (iLock)
                        {
                            Assert.Check(iOfflineRefreshing == true);
                            iOfflineRefreshing = false;
                        }
                        Changed();
                    });
            }

            public event EventHandler<EventArgs> EventChanged;

            /// <summary>
            /// Handles hub device-list changes. It rebuilds the hub wrapper and the catalogues,
            /// then restores a document or passes the new speaker list to the open one.
            /// </summary>
            private void DeviceListChanged(object sender, EventArgs e)
            {
                lock (iLock)
                {
                    if (iStopEventing)
                    {
                        return;
                    }

                    // Both feeds are read each time; if either has nothing yet the handler returns
                    // without raising Changed, and a later event retries.
                    iAssetManager = iAssetManagerFeed.AssetManager;
                    IExaktCompatability compatability = iExaktCompatibilityFeed.ExaktCompatability;

                    if (iAssetManager == null || compatability == null)
                    {
                        return;
                    }

                    iSpaceConfigurator = new SpaceConfigurator(compatability, iAssetManager);
                    iSurfaceTypes = new OptimisationSurfaceTypes(iAssetManager);
                    iSpeakerTypes = new OptimisationSpeakerTypes(iSpaceConfigurator, iAssetManager);

                    // The sender is the hub that raised the event, including the direct call from
                    // the constructor.
                    iHub = new ExaktOptimiserHub(sender as IExaktHub, compatability, iAssetManager);

                    // A document is restored only when none is open, so an edit in progress is
                    // never replaced by a device change.
                    if (iDocumentEditor == null)
                    {
                        ExaktOptimisationUiSettings uiSettings = iUiSettingsManager.Get(iHub.Udn);

                        IExaktOptimisationSetting setting;
                        // A settings id remembered for this hub wins; SingleOrDefault gives null
                        // if that setting no longer exists, and then no document is opened.
                        if (!String.IsNullOrEmpty(uiSettings.SettingsId))
                        {
                            setting = iSettingsManager.Settings.SingleOrDefault(s => s.Id.ToString() == uiSettings.SettingsId);
                        }
                        else
                        {
                            // With no remembered id, a saved setting whose stored XML equals what
                            // the system holds is looked for; among several matches the one with
                            // the latest Date is taken.
                            string systemOptimisationXml = iHub.Optimisation != null ? Serialiser.Serialise(iHub.Optimisation) : string.Empty;
                            setting = iSettingsManager.Settings.Where(s => s.Setting == systemOptimisationXml).OrderBy(s => s.Date).LastOrDefault();
                        }

                        if (setting != null)
                        {
                            // It is possible to have unmigrated optimisations that would throw an exception.
                            try
                            {
                                iDocumentEditor = new OptimisationDocumentEditor(setting, iHub.Speakers);
                            }
                            catch (OptimisationXmlException)
                            {
                            }
                        }
                    }
                    else
                    {
                        // With a document already open, only its speaker list is refreshed, so
                        // both its documents match the devices now present.
                        iDocumentEditor.SetSystem(iHub.Speakers);
                    }
                }

                Changed();
            }

            /// <summary>
            /// Connectivity affects the state Json reports, so listeners are asked to read it
            /// again.
            /// </summary>
            private void NcsiStatusChanged(object sender, EventArgs e)
            {
                Changed();
            }

            /// <summary>
            /// Stores, under this hub's Udn, which saved setting the open document belongs to, or
            /// an empty id when unsaved, so DeviceListChanged can reopen it later. Callers hold the
            /// lock and need iHub and the editor in place.
            /// </summary>
            private void UpdateUiSettings()
            {
                var uiSettings = iUiSettingsManager.Get(iHub.Udn);

                uiSettings.SettingsId = iDocumentEditor.Settings != null ? iDocumentEditor.Settings.Id.ToString() : String.Empty;

                iUiSettingsManager.Set(uiSettings);
            }

            private void Changed()
            {
                // The delegate is copied first, so an unsubscribe on another thread between the
                // null check and the call cannot leave a null to invoke.
                EventHandler<EventArgs> ev = EventChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Edits one optimisation document with undo and redo. Parameter changes go to a temporary
        /// copy with its own history until CalculateFilters makes that copy the working document or
        /// DiscardParameters drops it.
        /// </summary>
        public class OptimisationDocumentEditor
        {
            /// <summary>
            /// The saved setting this document came from or was last saved as; null for an unsaved
            /// document.
            /// </summary>
            private IExaktOptimisationSetting iSettings;
            /// <summary>
            /// Kept so every rebuilt document (undo, redo, the Modified comparison) is made against
            /// the current speakers.
            /// </summary>
            private IEnumerable<IExaktOptimiserSpeaker> iSpeakers;
            private OptimisationDocument iDocument;
            /// <summary>
            /// Holds one memento per committed state of the working document; each constructor
            /// inserts the starting state so undo can return to it.
            /// </summary>
            private Caretaker iCaretaker;

            // Temporary document used for parameters
            private OptimisationDocument iDocumentParameters;
            /// <summary>
            /// Null whenever iDocumentParameters is null; the two are created and cleared together.
            /// </summary>
            private Caretaker iCaretakerParameters;

            public OptimisationDocumentEditor(IEnumerable<IExaktOptimiserSpeaker> aSpeakers)
            {
                iSettings = null;
                iSpeakers = aSpeakers;
                iDocument = new OptimisationDocument(aSpeakers);
                iCaretaker = new Caretaker();
                iCaretaker.Insert(new Memento(iDocument.Xml));

                iDocumentParameters = null;
                iCaretakerParameters = null;
            }

            public OptimisationDocumentEditor(IExaktOptimisationSetting aSettings, IEnumerable<IExaktOptimiserSpeaker> aSpeakers)
            {
                // The setting's stored text is unwrapped as a snapshot first, and only its
                // optimisation XML builds the document.
                var snapshot = new OptimisationDocumentSnapshot(aSettings.Setting);
                iSettings = aSettings;
                iSpeakers = aSpeakers;
                iDocument = new OptimisationDocument(snapshot.OptimisationXml, aSpeakers);
                iCaretaker = new Caretaker();
                iCaretaker.Insert(new Memento(iDocument.Xml));

                iDocumentParameters = null;
                iCaretakerParameters = null;
            }

            public IExaktOptimisationSetting Settings { get { return iSettings; } set { iSettings = value; } }

            /// <summary>
            /// Rebuilt on each read: a reference document is made from the saved setting (or a
            /// blank one) with the current speakers and its XML compared with this editor's XML.
            /// Building both with the same speakers means a changed speaker set alone does not
            /// count as a modification, while a pending parameter document does.
            /// </summary>
            public bool Modified
            {
                get
                {
                    if (iSettings != null)
                    {
                        var snapshot = new OptimisationDocumentSnapshot(iSettings.Setting);
                        var document = new OptimisationDocument(snapshot.OptimisationXml, iSpeakers);
                        return document.Xml != Xml;
                    }
                    else
                    {
                        var document = new OptimisationDocument(iSpeakers);
                        return document.Xml != Xml;
                    }
                }
            }

            public JsonObject Json
            {
                get
                {
                    // While parameter editing is in progress, the JSON, XML and room-parameter
                    // getters all show the temporary document rather than the working one.
                    return iDocumentParameters == null ? iDocument.Json : iDocumentParameters.Json;
                }
            }

            public string Xml
            {
                get
                {
                    return iDocumentParameters == null ? iDocument.Xml : iDocumentParameters.Xml;
                }
            }

            public OptimisationV4.RoomParameters RoomParameters
            {
                get
                {
                    return iDocumentParameters == null ? iDocument.RoomParameters : iDocumentParameters.RoomParameters;
                }
            }

            /// <summary>
            /// Undo and redo availability follow whichever history is active, so during parameter
            /// editing only parameter steps can be undone.
            /// </summary>
            public bool UndoAllowed { get { return iCaretakerParameters == null ? iCaretaker.UndoAllowed : iCaretakerParameters.UndoAllowed; } }
            public bool RedoAllowed { get { return iCaretakerParameters == null ? iCaretaker.RedoAllowed : iCaretakerParameters.RedoAllowed; } }

            /// <summary>
            /// Replaces the active document with the caretaker's previous memento; no memento is
            /// inserted, so redo can move forward again.
            /// </summary>
            public void Undo()
            {
                if (iDocumentParameters != null)
                {
                    // Undoing back past the first parameter step stays inside the parameter
                    // history; the parameter document is cleared only by CalculateFilters or
                    // DiscardParameters.
                    iDocumentParameters = new OptimisationDocument(iCaretakerParameters.UndoMemento.OptimisationXml, iSpeakers);
                }
                else
                {
                    iDocument = new OptimisationDocument(iCaretaker.UndoMemento.OptimisationXml, iSpeakers);
                }
            }

            public void Redo()
            {
                if (iDocumentParameters != null)
                {
                    iDocumentParameters = new OptimisationDocument(iCaretakerParameters.RedoMemento.OptimisationXml, iSpeakers);
                }
                else
                {
                    iDocument = new OptimisationDocument(iCaretaker.RedoMemento.OptimisationXml, iSpeakers);
                }
            }

            /// <summary>
            /// The first parameter edit copies the working document into the temporary one and
            /// records that copy as its first memento, so every parameter step, including the
            /// first, can be undone.
            /// </summary>
            public void SetParameters(JObject aJson, SpaceConfigurator aSpaceConfigurator)
            {
                if (iDocumentParameters == null)
                {
                    // Create a new temp doc for parameters
                    iDocumentParameters = new OptimisationDocument(iDocument.Xml, iSpeakers);
                    iCaretakerParameters = new Caretaker();
                    iCaretakerParameters.Insert(new Memento(iDocumentParameters.Xml));
                }

                iDocumentParameters.SetParameters(aJson, aSpaceConfigurator);
                // A memento is inserted after each edit, so the parameter history grows by one per
                // call.
                iCaretakerParameters.Insert(new Memento(iDocumentParameters.Xml));
            }

            /// <summary>
            /// Without a parameter document the filters are recalculated in place; with one, it is
            /// calculated, promoted to the working document, and its history is dropped, leaving
            /// one new working-history step.
            /// </summary>
            public void CalculateFilters(OptimisationCalculator aCalculator)
            {
                if (iDocumentParameters == null)
                {
                    // Calculate Filters on the doc created from the loaded (or empty) xml
                    iDocument.CalculateFilters(aCalculator);
                    iCaretaker.Insert(new Memento(iDocument.Xml));
                }
                else
                {
                    // Calculate Filters on the parameter doc, then use that as the main doc and delete the parameter doc
                    iDocumentParameters.CalculateFilters(aCalculator);
                    iDocument = iDocumentParameters;
                    iCaretaker.Insert(new Memento(iDocument.Xml));
                    iDocumentParameters = null;
                    iCaretakerParameters = null;
                }
            }

            /// <summary>
            /// Drops pending parameter edits and their history; the working document and its undo
            /// history stay as they were.
            /// </summary>
            public void DiscardParameters()
            {
                iDocumentParameters = null;
                iCaretakerParameters = null;
            }

            /// <summary>
            /// Filters are always set on the working document and recorded in its history, even
            /// while a parameter document is pending.
            /// </summary>
            public void SetFilters(JArray aJson)
            {
                iDocument.SetFilters(aJson);
                iCaretaker.Insert(new Memento(iDocument.Xml));
            }

            /// <summary>
            /// Both documents get the new speakers, and the stored list is replaced last so later
            /// rebuilds and Modified use it.
            /// </summary>
            public void SetSystem(IEnumerable<IExaktOptimiserSpeaker> aSpeakers)
            {
                iDocument.SetSystem(aSpeakers);
                if (iDocumentParameters != null)
                {
                    iDocumentParameters.SetSystem(aSpeakers);
                }
                iSpeakers = aSpeakers;
            }
        }
    }
}
