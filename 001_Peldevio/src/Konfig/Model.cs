/*
 * The composition of the program: everything the screens share is created here, once, on the
 * application's invoker (the WPF dispatcher, or InvokerNonMainThread in tests). It is also the
 * network manager: the adapter chosen by the Network preference.
 */
using System;
using System.IO;
using CyreTro.Net.Core;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class Model : INetworkManager, IDisposable
    {
        public static Model Instance { get; private set; }

        private readonly AppKonfig iApp;
        private readonly NetworkAdapterList iNetworkAdapterList;

        // The start of the program, for the window and for tests alike: the application, the
        // migration of an old installation's data, then the model.
        public static Model Start(string aDataPath, IInvoker aInvoker)
        {
            var app = new AppKonfig(aDataPath);
            app.Migrator.Migrate(app.DataPath, app.Preferences, app.AppLog);
            return new Model(app, aInvoker);
        }

        public Model(AppKonfig aApp, IInvoker aInvoker)
        {
            Instance = this;
            iApp = aApp;
            Invoker = aInvoker;
            Preferences = aApp.Preferences;
            CloseRequester = new CloseRequester();
            UpdatingManager = new UpdatingManager();

            iNetworkAdapterList = new NetworkAdapterList();
            AdapterList = new AdapterList(iNetworkAdapterList.Adapters(), Preferences.Network);
            iNetworkAdapterList.Changed += (s, e) => SetSubnet(AdapterList.Current);
            HttpServer = new HttpServer();

            string views = Path.Combine(aApp.AppPath, "Views");
            PageServer = new PageServer();
            PageServer.SessionFactory = () => new TrackerSession();
            PageServer.SharedFolder = views;
            MainPage = new MainPage(Path.Combine(views, "Main"));
            PageServer.Add(MainPage);
            SettingsPage = new SettingsPage(Path.Combine(views, "Settings"), new SettingsControllerFactoryBasic(Preferences, UpdatingManager));
            PageServer.Add(SettingsPage);

            AutoUpdaterViewModel = new AutoUpdaterViewModel(aApp.AutoUpdater, Preferences, aInvoker);
            if (Preferences.AppCheckForUpdates)
            {
                aApp.AutoUpdater.CheckForUpdates();
            }
        }

        public IInvoker Invoker { get; private set; }
        public Preferences Preferences { get; private set; }
        public CloseRequester CloseRequester { get; private set; }
        public UpdatingManager UpdatingManager { get; private set; }
        public HttpServer HttpServer { get; private set; }
        public PageServer PageServer { get; private set; }
        public MainPage MainPage { get; private set; }
        public SettingsPage SettingsPage { get; private set; }
        public AutoUpdaterViewModel AutoUpdaterViewModel { get; private set; }

        public string MainPageUri
        {
            get { return PageServer.PageUri(MainPage); }
        }

        public IAdapterList AdapterList { get; private set; }

        public event EventHandler<EventArgs> AdapterListChanged;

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
            PageServer.Dispose();
            SettingsPage.Dispose();
            HttpServer.Dispose();
            iNetworkAdapterList.Dispose();
            iApp.Dispose();
            Instance = null;
        }
    }
}
