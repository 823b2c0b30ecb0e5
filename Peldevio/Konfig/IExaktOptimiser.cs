/*
 * Declares IExaktOptimiser, the editing model behind optimisation. Parameters are set, and filters
 * are either calculated or set from JSON. The whole setting can be created, loaded, imported from
 * the system, saved, discarded, deleted and exported, and changes can be stepped through with undo
 * and redo. Callers read Json for the current state and listen to EventChanged for updates.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktOptimisation;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyreTro.Xapp;
using System;
using System.Collections.Generic;

namespace Peldevio.Konfig
{
    public interface IExaktOptimiser
    {
        JsonObject Json { get; }

        void SetEnabled(bool aEnabled);

        void SetParameters(JObject aJson);
        void CalculateFilters();
        void DiscardParameters();
        void SetFilters(JArray aJson);

        void New();
        void Load(string aId);
        void ImportFromSystem(string aDescription);
        void Save();
        void SaveAs(string aDescription);
        void Discard();
        bool Modified { get; }
        void Delete(string aId);
        void Import(string aFilename);
        void Export(string aFilename, IEnumerable<string> aIds);
        void Undo();
        void Redo();

        void SubmitSpeakerInfo(JObject aJson);
        void SubmitEmailInfo(JObject aJson);

        void SyncSystem();
        void OfflineRefresh();

        event EventHandler<EventArgs> EventChanged;
    }
}
