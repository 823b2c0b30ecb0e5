/*
 * The program's preferences, kept in its settings file (evtaFen Settings). The firmware-beta,
 * master-feed and app-check-for-updates preferences raise an event when their value changes.
 */
using System;
using evtaFen;

namespace Peldevio.Konfig
{
    public class Preferences : IDisposable
    {
        /// <summary>
        /// The settings store this class owns; Dispose disposes it.
        /// </summary>
        private readonly Settings iSettings;

        public Preferences(Settings aSettings)
        {
            iSettings = aSettings;
        }

        public void Dispose()
        {
            iSettings.Dispose();
        }

        public event EventHandler<EventArgs> EventFirmwareBetaChanged;
        public event EventHandler<EventArgs> EventMasterFeedChanged;
        public event EventHandler<EventArgs> EventAppCheckForUpdatesChanged;
        // Raised when the master feed gives other feed addresses.
        public event EventHandler<EventArgs> EventFeedsChanged;

        public bool FirmwareBeta
        {
            get { return iSettings.GetValueOrDefault("FirmwareBeta", false); }
            // The stored value is read through this getter and compared first; the value is
            // written and EventFirmwareBetaChanged raised only when they differ.
            set { Set("FirmwareBeta", FirmwareBeta, value, EventFirmwareBetaChanged); }
        }

        public string MasterFeed
        {
            get { return iSettings.GetValueOrDefault("MasterFeed", String.Empty); }
            // Null is stored as an empty string, so setting null when the stored value is already
            // empty changes nothing and raises no event.
            set { Set("MasterFeed", MasterFeed, value ?? String.Empty, EventMasterFeedChanged); }
        }

        public bool AppCheckForUpdates
        {
            // Defaults to true, so an installation that has never set it checks for application
            // updates at start.
            get { return iSettings.GetValueOrDefault("AppCheckForUpdates", true); }
            set { Set("AppCheckForUpdates", AppCheckForUpdates, value, EventAppCheckForUpdatesChanged); }
        }

        public string ExaktFeed
        {
            get { return iSettings.GetValueOrDefault("ExaktFeed", String.Empty); }
            // The three feed addresses share EventFeedsChanged, and an empty address means the
            // feed's default; a change to any one makes Model.SetFeeds set the addresses of all
            // three feeds.
            set { Set("ExaktFeed", ExaktFeed, value ?? String.Empty, EventFeedsChanged); }
        }

        public string AssetFeed
        {
            get { return iSettings.GetValueOrDefault("AssetFeed", String.Empty); }
            set { Set("AssetFeed", AssetFeed, value ?? String.Empty, EventFeedsChanged); }
        }

        public string DeviceFeed
        {
            get { return iSettings.GetValueOrDefault("DeviceFeed", String.Empty); }
            set { Set("DeviceFeed", DeviceFeed, value ?? String.Empty, EventFeedsChanged); }
        }

        public string AppFeed
        {
            get { return iSettings.GetValueOrDefault("AppFeed", String.Empty); }
            // These setters write every time, with no comparison and no event, so nothing is told
            // when they change.
            set { iSettings.AddOrUpdateValue("AppFeed", value); }
        }

        public uint Network
        {
            // 0 until a subnet has been chosen; Model.SetSubnet stores it.
            get { return iSettings.GetValueOrDefault("Network", 0u); }
            set { iSettings.AddOrUpdateValue("Network", value); }
        }

        public string SelectedProductUdn
        {
            get { return iSettings.GetValueOrDefault("SelectedProductUdn", String.Empty); }
            set { iSettings.AddOrUpdateValue("SelectedProductUdn", value); }
        }

        public bool AppBeta
        {
            get { return iSettings.GetValueOrDefault("AppBeta", false); }
            set { iSettings.AddOrUpdateValue("AppBeta", value); }
        }

        public string OptimisationUiSettings
        {
            get { return iSettings.GetValueOrDefault("OptimisationUiSettings", String.Empty); }
            set { iSettings.AddOrUpdateValue("OptimisationUiSettings", value); }
        }

        // The analytics account the page sessions' trackers report to.
        public string TrackerAccount
        {
            get { return iSettings.GetValueOrDefault("TrackerAccount", String.Empty); }
        }

        // Keeps the install id of an old installation, so the install is counted once.
        public void MigrateInstallId(string aInstallId)
        {
            iSettings.AddOrUpdateValue("InstallId", aInstallId);
        }

        /// <summary>
        /// Object.Equals copes with null on either side. The value is stored before the event is
        /// raised, so a handler that reads the property sees the new value. For example,
        /// FirmwareBeta going from false to true stores true and then raises
        /// EventFirmwareBetaChanged; setting true again does nothing.
        /// </summary>
        private void Set<T>(string aKey, T aOld, T aNew, EventHandler<EventArgs> aChanged)
        {
            if (Equals(aOld, aNew))
            {
                return;
            }
            iSettings.AddOrUpdateValue(aKey, aNew);
            if (aChanged != null)
            {
                aChanged(this, EventArgs.Empty);
            }
        }
    }
}
