/*
 * Stores per-hub UI choices, each a hub UDN and a settings id, as a JSON list in the application
 * preferences. The manager reads the list once when it is constructed and hands out copies from
 * Get. On each Set it replaces the hub's entry and writes the whole list back, and a lock
 * serialises Get and Set.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

namespace Peldevio.Konfig
{
    public class ExaktOptimisationUiSettings
    {
        public ExaktOptimisationUiSettings()
        {
        }

        public ExaktOptimisationUiSettings(string aHubUdn)
        {
            HubUdn = aHubUdn;
            SettingsId = string.Empty;
        }

        // Copy constructor
        public ExaktOptimisationUiSettings(ExaktOptimisationUiSettings aCopy)
        {
            HubUdn = aCopy.HubUdn;
            SettingsId = aCopy.SettingsId;
        }

        public string HubUdn { get; set; }
        public string SettingsId { get; set; }
    }

    public class ExaktOptimisationUiSettingsManager : IExaktOptimisationUiSettingsManager
    {
        private readonly object iLock;
        private List<ExaktOptimisationUiSettings> iSettings;

        public ExaktOptimisationUiSettingsManager()
        {
            iLock = new object();

            string json = Model.Instance.Preferences.OptimisationUiSettings;
            using (TextReader reader = new StringReader(json))
            {
                // Deserialising the text null yields null, so the list falls back to empty.
                iSettings = JsonConvert.DeserializeObject<List<ExaktOptimisationUiSettings>>(json);
                if (iSettings == null)
                {
                    iSettings = new List<ExaktOptimisationUiSettings>();
                }
            }
        }

        /// <summary>
        /// A hub with no stored entry gets a fresh object with an empty SettingsId. Returned
        /// objects are copies, so changes to them persist only through Set.
        /// </summary>
        public ExaktOptimisationUiSettings Get(string aHubUdn)
        {
            lock (iLock)
            {
                var s = iSettings.SingleOrDefault(setting => setting.HubUdn == aHubUdn);
                return (s != null) ? new ExaktOptimisationUiSettings(s) : new ExaktOptimisationUiSettings(aHubUdn);
            }
        }

        public void Set(ExaktOptimisationUiSettings aSettings)
        {
            lock (iLock)
            {
                // Set leaves at most one entry per hub, which SingleOrDefault relies on: two
                // entries with the same HubUdn in the stored JSON would make it throw.
                var s = iSettings.SingleOrDefault(setting => setting.HubUdn == aSettings.HubUdn);
                if (s != null)
                {
                    iSettings.Remove(s);
                }

                iSettings.Add(new ExaktOptimisationUiSettings(aSettings));

                Model.Instance.Preferences.OptimisationUiSettings = JsonConvert.SerializeObject(iSettings);
            }
        }
    }
}
