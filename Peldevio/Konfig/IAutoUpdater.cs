/*
 * IAutoUpdater raises EventCheckStarted and then EventCheckFinished for each CheckForUpdates.
 * ApplyUpdate takes the found update info and reports download progress, download completion and a
 * final success flag through its callbacks.
 */
using System;
using System.Windows;

using ohAutoUpdate;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IAutoUpdater : IDisposable
        {
            string Name { get; }

            void CheckForUpdates();
            IDisposable ApplyUpdate(AutoUpdateInfo aUpdateInfo, Action<uint> aDownloadProgress, Action aDownloadComplete, Action<bool> aComplete);

            event EventHandler EventCheckStarted;
            event EventHandler<EventArgsUpdateFound> EventCheckFinished;
        }
    }
}
