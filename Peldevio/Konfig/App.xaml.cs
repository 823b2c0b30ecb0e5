/*
 * The start: the program is composed by Model.Start on the dispatcher's invoker, then the main
 * window shows the main page in its browser control, and the update dialog follows the
 * application updater.
 */
using System.Windows;
using CefSharp.Wpf;

namespace Peldevio.Konfig
{
    public partial class App : Application
    {
        private Model iModel;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var invoker = new Invoker(Dispatcher);
            iModel = Model.Start(AppKonfig.DefaultDataPath, invoker);

            var window = new MainWindow(AppKonfig.Instance.Name, AppKonfig.Instance.NamePlusQuality(), iModel.UpdatingManager, invoker);
            var browser = new ChromiumWebBrowser();
            window.Grid.Children.Add(browser);
            new ViewerBrowser(browser, iModel.MainPageUri);
            window.Show();
            new UpdateWindow(window, Peldevio.Konfig.Properties.Resources.Icon, Peldevio.Konfig.Properties.Resources.IconLarge, iModel.AutoUpdaterViewModel);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            iModel.Dispose();
            base.OnExit(e);
        }
    }
}
