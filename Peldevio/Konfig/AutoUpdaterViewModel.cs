/*
 * Backs the application update dialog: each callback from the auto-updater or the preferences is
 * posted through iInvoker.BeginInvoke, and inside that post the handler rewrites the full set of
 * display properties and raises EventChanged so the view can redraw. A run goes check started,
 * then check finished (update found or up to date), then after ButtonUpdateClicked through
 * download progress, download finished and apply complete. The IDisposable returned by ApplyUpdate
 * is held in iUpdater while an update runs; Close releases it, and the update callbacks do nothing
 * once it is null.
 */
using System;

using Peldevio.Konfig.Properties;
using ohAutoUpdate;
using CyreTro.Xen;


namespace Peldevio.Konfig
{
    public class AutoUpdaterViewModel
    {
        private readonly IAutoUpdater iAutoUpdater;
        private readonly Preferences iPreferences;
        private readonly IInvoker iInvoker;
        /// <summary>
        /// Set only when the last check found an update; ButtonUpdateClicked and the download and
        /// apply handlers read its name, version and history link.
        /// </summary>
        private AutoUpdateInfo iUpdateInfo;
        /// <summary>
        /// Non-null only between ApplyUpdate and either Close or apply completion; the update
        /// callbacks check it to drop work arriving after Close.
        /// </summary>
        private IDisposable iUpdater;

        public AutoUpdaterViewModel( IAutoUpdater aAutoUpdater, Preferences aPreferences, IInvoker aInvoker )
        {
            iInvoker = aInvoker;

            iUpdateInfo = null;
            iUpdater = null;

            iPreferences = aPreferences;
            iPreferences.EventAppCheckForUpdatesChanged += HandleAppCheckForUpdatesChanged;

            iAutoUpdater = aAutoUpdater;
            iAutoUpdater.EventCheckStarted += HandleCheckStarted;
            iAutoUpdater.EventCheckFinished += HandleCheckFinished;

            // The dialog starts hidden and empty; only the check-for-updates toggle reflects real
            // data, copied from the preferences.
            Text1 = string.Empty;
            Text2 = string.Empty;
            ButtonCloseText = string.Empty;
            ProgressIndeterminate = false;
            ProgressValue = 0;
            ProgressHidden = true;
            ButtonDetailsEnabled = false;
            ButtonUpdateEnabled = false;
            ButtonCloseEnabled = false;
            ButtonCheckForUpdatesHidden = true;
            ButtonCheckForUpdatesChecked = iPreferences.AppCheckForUpdates;
            WindowHidden = true;
            WebViewUri = string.Empty;
        }

        public string Text1 { get; private set; }
        public string Text2 { get; private set; }
        public string ButtonCloseText { get; private set; }
        public bool ProgressIndeterminate { get; private set; }
        public uint ProgressValue { get; private set; }
        public bool ProgressHidden { get; private set; }
        public bool ButtonDetailsEnabled { get; private set; }
        public bool ButtonUpdateEnabled { get; private set; }
        public bool ButtonCloseEnabled { get; private set; }
        public bool ButtonCheckForUpdatesHidden { get; private set; }
        public bool ButtonCheckForUpdatesChecked { get; private set; }
        public bool WindowHidden { get; private set; }
        public string WebViewUri { get; private set; }

        public event EventHandler EventChanged;
        public event EventHandler EventUpdateStarted;

        /// <summary>
        /// Releases the handle from ApplyUpdate and nulls it, so any download or apply callback
        /// already queued on the invoker returns without touching the view.
        /// </summary>
        public void ButtonCloseClicked()
        {
            if( iUpdater != null )
            {
                iUpdater.Dispose();
                iUpdater = null;
            }
            
            WindowHidden = true;
            if( EventChanged != null )
            {
                EventChanged( this, EventArgs.Empty );
            }
        }

        public void ButtonUpdateClicked( Func<string, string, string, string, bool> aCompatibilityCallback )
        {
            // Callable only after a check found an update and while no update is running, matching
            // when the Update button is enabled.
            Assert.Check( iUpdateInfo != null );
            Assert.Check( iUpdater == null );

            // Only a compatibility family upgrade consults the callback, which gets the confirm
            // and cancel labels, a question and an explanation; a false answer returns before
            // anything is applied.
            if( iUpdateInfo.IsCompatibilityFamilyUpgrade
                && !aCompatibilityCallback( "Update", "Cancel", "This is a compatibility family upgrade. Do you wish to continue with the upgrade?",
                    string.Format( "Updating {0} to a new compatibility family will also require updating Peldevio DS firmware.", iUpdateInfo.Name )
                    ) )
            {
                return;
            }

            // The three handlers receive download progress, download completion and the final
            // success flag.
            iUpdater = iAutoUpdater.ApplyUpdate( iUpdateInfo, HandleDownloadProgressChanged, HandleDownloadFinished, HandleApplyComplete );
        }

        public void ButtonCheckForUpdatesClicked()
        {
            // Only flips the stored preference; the toggle's shown state changes later, when the
            // preferences raise their event and HandleAppCheckForUpdatesChanged copies the value
            // back.
            iPreferences.AppCheckForUpdates = !iPreferences.AppCheckForUpdates;
        }

        private void HandleAppCheckForUpdatesChanged( object sender, EventArgs e )
        {
            // Reads the preference when the post runs rather than when the event fired, so several
            // quick toggles end with the latest value shown.
            iInvoker.BeginInvoke( new Action( () =>
            {
                ButtonCheckForUpdatesChecked = iPreferences.AppCheckForUpdates;

                if( EventChanged != null )
                {
                    EventChanged( this, EventArgs.Empty );
                }
            } ) );
        }

        private void HandleCheckStarted( object sender, EventArgs e )
        {
            // Shows an indeterminate progress bar with a Cancel button while the check runs;
            // Update and Details stay disabled.
            iInvoker.BeginInvoke( new Action( () =>
            {
                Text1 = "Checking for updates...";
                Text2 = "";
                ButtonCloseText = "Cancel";
                ProgressIndeterminate = true;
                ProgressValue = 0;
                ProgressHidden = false;
                ButtonDetailsEnabled = false;
                ButtonUpdateEnabled = false;
                ButtonCloseEnabled = true;
                ButtonCheckForUpdatesHidden = true;
                WindowHidden = false;
                WebViewUri = string.Empty;

                if( EventChanged != null )
                {
                    EventChanged( this, EventArgs.Empty );
                }
            } ) );
        }

        private void HandleCheckFinished(object sender, EventArgsUpdateFound e)
        {
            iInvoker.BeginInvoke(new Action(() =>
            {
                // A null Info means no newer release was found, which clears iUpdateInfo and shows
                // an up-to-date message with only Close enabled.
                if (e.Info != null)
                {
                    iUpdateInfo = e.Info;
                    // An undefined quality is left out of the text, giving just name and version;
                    // otherwise the quality is shown ahead of the version.
                    if( e.Info.Quality == EReleaseQuality.eReleaseQualityUndefined )
                    {
                        Text1 = string.Format("There is a new version of {0} ({1}) available.", e.Info.Name, e.Info.Version);
                    }
                    else
                    {
                        Text1 = string.Format("There is a new version of {0} ({1} {2}) available.", e.Info.Name, e.Info.Quality, e.Info.Version);
                    }
                    Text2 = "Do you wish to update?";
                    ButtonCloseText = "Not Now";
                    ProgressIndeterminate = false;
                    ProgressValue = 0;
                    ProgressHidden = true;
                    ButtonDetailsEnabled = true;
                    ButtonUpdateEnabled = true;
                    ButtonCloseEnabled = true;
                    ButtonCheckForUpdatesHidden = false;
                    WindowHidden = false;
                    // Details shows the release history page of the update that was found.
                    WebViewUri = e.Info.History.AbsoluteUri;
                }
                else
                {
                    iUpdateInfo = null;
                    Text1 = string.Format("{0} is up to date.", iAutoUpdater.Name);
                    Text2 = "";
                    ButtonCloseText = "Close";
                    ProgressIndeterminate = false;
                    ProgressValue = 0;
                    ProgressHidden = true;
                    ButtonDetailsEnabled = false;
                    ButtonUpdateEnabled = false;
                    ButtonCloseEnabled = true;
                    ButtonCheckForUpdatesHidden = false;
                    WindowHidden = false;
                    WebViewUri = string.Empty;
                }

                if (EventChanged != null)
                {
                    EventChanged(this, EventArgs.Empty);
                }
            }));
        }

        private void HandleDownloadProgressChanged(uint aProgress)
        {
            iInvoker.BeginInvoke(new Action(() =>
            {
                // Returns when no update is running, so a progress report still queued after Close
                // is dropped.
                if (iUpdater == null)
                {
                    return;
                }

                Text1 = string.Format("Downloading {0} ({1}).", iUpdateInfo.Name, iUpdateInfo.Version);
                Text2 = "";
                ButtonCloseText = "Cancel";
                ProgressIndeterminate = false;
                // aProgress is passed through unchanged as the determinate bar's value.
                ProgressValue = aProgress;
                ProgressHidden = false;
                ButtonDetailsEnabled = true;
                ButtonUpdateEnabled = false;
                ButtonCloseEnabled = true;
                ButtonCheckForUpdatesHidden = true;
                WindowHidden = false;
                WebViewUri = iUpdateInfo.History.AbsoluteUri;

                if (EventChanged != null)
                {
                    EventChanged(this, EventArgs.Empty);
                }
            }));
        }

        private void HandleDownloadFinished()
        {
            iInvoker.BeginInvoke(new Action(() =>
            {
                if (iUpdater == null)
                {
                    return;
                }

                Text1 = string.Format("Updating {0} to {1}.", iUpdateInfo.Name, iUpdateInfo.Version);
                Text2 = "";
                ButtonCloseText = "Cancel";
                ProgressIndeterminate = true;
                ProgressValue = 0;
                ProgressHidden = false;
                ButtonDetailsEnabled = false;
                ButtonUpdateEnabled = false;
                // Close is disabled once the download is done, so the apply step can't be
                // interrupted from this dialog.
                ButtonCloseEnabled = false;
                ButtonCheckForUpdatesHidden = true;
                WindowHidden = false;
                WebViewUri = iUpdateInfo.History.AbsoluteUri;

                if (EventChanged != null)
                {
                    EventChanged(this, EventArgs.Empty);
                }
            }));
        }

        private void HandleApplyComplete(bool aSuccess)
        {
            iInvoker.BeginInvoke(new Action(() =>
            {
                if (iUpdater == null)
                {
                    return;
                }

                // The handle is released whatever the outcome, which lets ButtonUpdateClicked's
                // precondition hold for a later update.
                iUpdater.Dispose();
                iUpdater = null;

                // On success only EventUpdateStarted is raised and the dialog properties stay as
                // they were; on failure the dialog switches to an error view with Close enabled.
                if (aSuccess)
                {  
                    if (EventUpdateStarted != null)
                    {
                        EventUpdateStarted( this, EventArgs.Empty );
                    }
                }
                else
                {
                    Text1 = string.Format("The update failed.");
                    Text2 = "";
                    ButtonCloseText = "Close";
                    ProgressIndeterminate = false;
                    ProgressValue = 0;
                    ProgressHidden = false;
                    ButtonDetailsEnabled = false;
                    ButtonUpdateEnabled = false;
                    ButtonCloseEnabled = true;
                    ButtonCheckForUpdatesHidden = true;
                    WindowHidden = false;
                    WebViewUri = iUpdateInfo.History.AbsoluteUri;

                    if( EventChanged != null )
                    {
                        EventChanged( this, EventArgs.Empty );
                    }
                }
            }));
        }
    }
}
