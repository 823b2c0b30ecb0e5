/*
 * The program's application updater on the ohAutoUpdate service: checks the application feed
 * named by the AppFeed preference (beta releases too when AppBeta is set), and downloads and
 * starts the installer of a found release.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using CyreTro.Xen;
using ohAutoUpdate;

namespace Peldevio.Konfig
{
    public class AutoUpdater : IAutoUpdater
    {
        private readonly AutoUpdate iAutoUpdate;
        private readonly Preferences iPreferences;
        private readonly string iDownloadFolder;

        public AutoUpdater(IApp aApp)
        {
            // Feed and Quality are not set here; each check sets them from the preferences.
            iAutoUpdate = new AutoUpdate(aApp.Name, aApp.Version, aApp.Family, null);
            iPreferences = aApp.Preferences;
            iDownloadFolder = Path.Combine(aApp.DataPath, "Updates");
        }

        public string Name
        {
            get { return iAutoUpdate.Name; }
        }

        public event EventHandler EventCheckStarted;
        public event EventHandler<EventArgsUpdateFound> EventCheckFinished;

        public void CheckForUpdates()
        {
            // Raised on the caller's thread before the check starts; EventCheckFinished is raised
            // later on a pool thread.
            if (EventCheckStarted != null)
            {
                EventCheckStarted(this, EventArgs.Empty);
            }
            Task.Factory.StartNew(() =>
            {
                AutoUpdateInfo info = null;
                try
                {
                    // Read at every check, so a change to AppFeed or AppBeta applies to the next
                    // check; an AppFeed that is not a valid URI throws here and is logged like any
                    // other failure.
                    iAutoUpdate.Feed = new Uri(iPreferences.AppFeed);
                    iAutoUpdate.Quality = iPreferences.AppBeta ? EReleaseQuality.eReleaseQualityBeta : EReleaseQuality.eReleaseQualityStable;
                    info = iAutoUpdate.CheckForUpdate();
                }
                catch (Exception e)
                {
                    UserLog.WriteLine("Application update check failed: " + e.Message);
                }
                // Raised after a failure as well, with info still null when any step threw.
                if (EventCheckFinished != null)
                {
                    EventCheckFinished(this, new EventArgsUpdateFound(info));
                }
            });
        }

        /// <summary>
        /// Returns whatever Download returns; the callbacks run when the download ends.
        /// </summary>
        public IDisposable ApplyUpdate(AutoUpdateInfo aUpdateInfo, Action<uint> aDownloadProgress, Action aDownloadComplete, Action<bool> aComplete)
        {
            Directory.CreateDirectory(iDownloadFolder);
            // The installer keeps the file name of the release URI, e.g. a URI path ending in
            // Konfig_Setup.exe gives Updates\Konfig_Setup.exe in the data folder.
            string installer = Path.Combine(iDownloadFolder, Path.GetFileName(aUpdateInfo.Uri.LocalPath));
            return iAutoUpdate.Download(aUpdateInfo, installer, aDownloadProgress, e =>
            {
                // On a download error aDownloadComplete is skipped and aComplete gets false;
                // otherwise aDownloadComplete runs first and aComplete gets the result of starting
                // the installer.
                if (e != null)
                {
                    UserLog.WriteLine("Application update download failed: " + e.Message);
                    aComplete(false);
                    return;
                }
                aDownloadComplete();
                aComplete(AutoUpdate.Install(installer));
            });
        }

        public void Dispose()
        {
        }
    }
}
