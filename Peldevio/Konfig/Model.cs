/*
 * The composition of the program: everything the screens share is created here, once, on the
 * application's invoker (the WPF dispatcher, or InvokerNonMainThread in tests). It is also the
 * network manager: the adapter chosen by the Network preference.
 */
using System;
using System.IO;
using CyreTro.Net.Core;
using CyreTro.Xapp;
using Peldevio.ossExaktCompatibility;

namespace Peldevio.Konfig
{
    /// <summary>
    /// Builds every shared service, feed, cache and page once and wires them together with events.
    /// Preference changes re-point the feeds, network adapter changes rebuild the adapter list, and
    /// players the device list recognises reach the main page through its Added and Removed
    /// callbacks. The constructor's order matters, because later objects take earlier ones: the
    /// pages take MainPage, and the recogniser takes the feeds, the caches and Ncsi. Model.Instance
    /// and ExaktServer.Instance are set during construction and cleared by Dispose, so a second
    /// model would replace the first in both.
    /// </summary>
    public class Model : INetworkManager, IDisposable
    {
        /// <summary>
        /// Set as the constructor's first step, so objects created later in the constructor can
        /// already reach the model through it; Dispose sets it back to null.
        /// </summary>
        public static Model Instance { get; private set; }

        private readonly AppKonfig iApp;
        private readonly NetworkAdapterList iNetworkAdapterList;
        private readonly Ncsi iNcsi;

        // The start of the program, for the window and for tests alike: the application, the
        // migration of an old installation's data, then the model.
        public static Model Start(string aDataPath, IInvoker aInvoker)
        {
            var app = new AppKonfig(aDataPath);
            // Migration runs before the model is built, so the preferences the constructor reads
            // already hold the migrated values.
            app.Migrator.Migrate(app.DataPath, app.Preferences, app.AppLog);
            return new Model(app, aInvoker);
        }

        public Model(AppKonfig aApp, IInvoker aInvoker)
        {
            Instance = this;
            iApp = aApp;
            Preferences = aApp.Preferences;
            CloseRequester = new CloseRequester();
            UpdatingManager = new UpdatingManager();

            iNetworkAdapterList = new NetworkAdapterList();
            // The list starts with the saved Network preference as its selection; SetSubnet later
            // replaces the whole list instead of changing it.
            AdapterList = new AdapterList(iNetworkAdapterList.Adapters(), Preferences.Network);
            // When the machine's adapters change, the list is rebuilt from the new adapters with
            // the current selection kept, and AdapterListChanged is raised through SetSubnet.
            iNetworkAdapterList.Changed += (s, e) => SetSubnet(AdapterList.Current);
            HttpServer = new HttpServer();
            iNcsi = new Ncsi(this);
            // The Exakt server is built with this model and stays in the static
            // ExaktServer.Instance until Dispose.
            ExaktServer.Instance = new ExaktServer(this);

            // Feeds: the master feed gives the addresses of the others; each keeps its last
            // content for offline use, and downloads are cached under the data folder.
            var feedStorage = new CacheStorageFile(Path.Combine(aApp.DataPath, "FeedCache"));
            // Downloads and feed contents are kept in separate folders under the data path,
            // FileCache and FeedCache, and one feedStorage is shared by the three feed readers and
            // the feed manager.
            Cache = new Cache(new CacheStorageFile(Path.Combine(aApp.DataPath, "FileCache")));
            FirmwareCache = new FirmwareCache(aApp.DataPath);
            ExaktFirmwareCache = new ExaktFirmwareCache(ExaktCompatabilityFeed.kDefaultUpdatesUrl, Cache);
            FeedManager = new FeedManager(kFeedUpdateInterval, Preferences, feedStorage);
            ExaktCompatabilityFeed = new ExaktCompatabilityFeed(kFeedUpdateInterval, ExaktUpdateTypes, feedStorage);
            AssetManagerFeed = new AssetManagerFeed(kFeedUpdateInterval, Cache, feedStorage, aApp.DataPath);
            VersionInfoReader = new VersionInfoReader(kFeedUpdateInterval, FirmwareUpdateTypes, FirmwareCache, feedStorage);
            Preferences.EventFeedsChanged += (s, e) => SetFeeds();
            // When FirmwareBeta changes, both readers get update types recomputed from the
            // preference at that moment.
            Preferences.EventFirmwareBetaChanged += (s, e) =>
            {
                ExaktCompatabilityFeed.SetUpdateTypes(ExaktUpdateTypes);
                VersionInfoReader.SetUpdateTypes(FirmwareUpdateTypes);
            };
            // Run once here so each feed has an address before FeedManager.Start; it runs again on
            // each EventFeedsChanged.
            SetFeeds();
            FeedManager.Start();

            string views = Path.Combine(aApp.AppPath, "Views");
            PageServer = new PageServer();
            PageServer.SessionFactory = () => new TrackerSession();
            PageServer.SharedFolder = views;
            // While the asset feed has no asset manager, the lookup gives null for every uri.
            PageServer.Resources = uri =>
            {
                IAssetManager assets = AssetManagerFeed.AssetManager;
                return assets == null ? null : assets.GetResource(uri);
            };
            // MainPage is built first because the update, setup and optimisation pages all take
            // it.
            MainPage = new MainPage(Path.Combine(views, "Main"), Preferences);
            PageServer.Add(MainPage);
            SettingsPage = new SettingsPage(Path.Combine(views, "Settings"), new SettingsControllerFactoryBasic(Preferences, UpdatingManager));
            PageServer.Add(SettingsPage);
            UpdatePage = new UpdatePage(Path.Combine(views, "Update"), MainPage, VersionInfoReader, FirmwareCache, Cache);
            PageServer.Add(UpdatePage);
            SetupPage = new SetupPage(Path.Combine(views, "Setup"), MainPage);
            PageServer.Add(SetupPage);
            ExaktOptimisationSettingsManager = new ExaktOptimisationSettingsManager(aApp.DataPath);
            OptimisationPage = new OptimisationPage(Path.Combine(views, "Optimisation"), MainPage, ExaktOptimisationSettingsManager);
            PageServer.Add(OptimisationPage);

            // The players on the network, listed on the main page.
            ExaktOptimisationUiSettingsManager = new ExaktOptimisationUiSettingsManager();
            var recogniser = new RecogniserCyreTro(ExaktCompatabilityFeed, ExaktFirmwareCache, AssetManagerFeed, ExaktOptimisationSettingsManager, ExaktOptimisationUiSettingsManager, UpdatingManager, Preferences, Ncsi);
            DeviceList = new CpDeviceRecogniserList(new IRecogniser[] { recogniser }, MainPage.Added, MainPage.Removed);

            AutoUpdaterViewModel = new AutoUpdaterViewModel(aApp.AutoUpdater, Preferences, aInvoker);
            // The check for a newer application runs at start only when AppCheckForUpdates is on,
            // which it is by default.
            if (Preferences.AppCheckForUpdates)
            {
                aApp.AutoUpdater.CheckForUpdates();
            }
        }

        /// <summary>
        /// One hour in milliseconds, 60 × 60 × 1000 = 3,600,000, shared by the feed manager and the
        /// three feed readers.
        /// </summary>
        private const uint kFeedUpdateInterval = 60 * 60 * 1000;

        private ExaktCompatability.EUpdateType ExaktUpdateTypes
        {
            // With FirmwareBeta on, the flags combine to Stable | Beta, so beta releases are
            // offered alongside stable ones; with it off, only Stable.
            get { return Preferences.FirmwareBeta ? ExaktCompatability.EUpdateType.Stable | ExaktCompatability.EUpdateType.Beta : ExaktCompatability.EUpdateType.Stable; }
        }

        private VersionInfo.EUpdateType FirmwareUpdateTypes
        {
            get { return Preferences.FirmwareBeta ? VersionInfo.EUpdateType.Stable | VersionInfo.EUpdateType.Beta : VersionInfo.EUpdateType.Stable; }
        }

        // A feed address the master feed does not give is the feed's default.
        private void SetFeeds()
        {
            // A null or empty preference means the feed's own default address, so clearing a feed
            // preference returns that feed to its default.
            ExaktCompatabilityFeed.SetUri(String.IsNullOrEmpty(Preferences.ExaktFeed) ? ExaktCompatabilityFeed.kDefaultUpdatesUrl : Preferences.ExaktFeed);
            AssetManagerFeed.SetUri(String.IsNullOrEmpty(Preferences.AssetFeed) ? AssetManagerFeed.kDefaultUpdatesUrl : Preferences.AssetFeed);
            VersionInfoReader.SetUri(String.IsNullOrEmpty(Preferences.DeviceFeed) ? VersionInfoReader.kDefaultUpdatesUrl : Preferences.DeviceFeed);
        }

        public Preferences Preferences { get; private set; }
        public CloseRequester CloseRequester { get; private set; }
        public UpdatingManager UpdatingManager { get; private set; }
        public HttpServer HttpServer { get; private set; }
        public INcsi Ncsi { get { return iNcsi; } }
        public Cache Cache { get; private set; }
        public FirmwareCache FirmwareCache { get; private set; }
        public ExaktFirmwareCache ExaktFirmwareCache { get; private set; }
        public FeedManager FeedManager { get; private set; }
        public ExaktCompatabilityFeed ExaktCompatabilityFeed { get; private set; }
        public AssetManagerFeed AssetManagerFeed { get; private set; }
        public VersionInfoReader VersionInfoReader { get; private set; }
        public CpDeviceRecogniserList DeviceList { get; private set; }
        public PageServer PageServer { get; private set; }
        public MainPage MainPage { get; private set; }
        public SettingsPage SettingsPage { get; private set; }
        public OptimisationPage OptimisationPage { get; private set; }
        public ExaktOptimisationSettingsManager ExaktOptimisationSettingsManager { get; private set; }
        public ExaktOptimisationUiSettingsManager ExaktOptimisationUiSettingsManager { get; private set; }
        public UpdatePage UpdatePage { get; private set; }
        public SetupPage SetupPage { get; private set; }
        public AutoUpdaterViewModel AutoUpdaterViewModel { get; private set; }

        public string MainPageUri
        {
            get { return PageServer.PageUri(MainPage); }
        }

        public IAdapterList AdapterList { get; private set; }

        public event EventHandler<EventArgs> AdapterListChanged;

        /// <summary>
        /// Saves the subnet as the Network preference, rebuilds the list from the adapters present
        /// now with that subnet selected, then raises AdapterListChanged. The list object is
        /// replaced, so a caller holding the old IAdapterList keeps the old one.
        /// </summary>
        public void SetSubnet(uint aSubnet)
        {
            Preferences.Network = aSubnet;
            AdapterList = new AdapterList(iNetworkAdapterList.Adapters(), aSubnet);
            var handler = AdapterListChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Dispose()
        {
            // Disposal runs roughly in reverse order of creation: first the device list and pages,
            // then the feeds and caches, then the network side and the application.
            // ExaktServer.Instance is cleared right after its server is disposed, and
            // Model.Instance at the very end.
            DeviceList.Dispose();
            PageServer.Dispose();
            SettingsPage.Dispose();
            UpdatePage.Dispose();
            SetupPage.Dispose();
            FeedManager.Dispose();
            ExaktCompatabilityFeed.Dispose();
            AssetManagerFeed.Dispose();
            VersionInfoReader.Dispose();
            FirmwareCache.Dispose();
            iNcsi.Dispose();
            ExaktServer.Instance.Dispose();
            ExaktServer.Instance = null;
            HttpServer.Dispose();
            iNetworkAdapterList.Dispose();
            iApp.Dispose();
            Instance = null;
        }
    }
}
