/*
 * Declares a disposable firmware cache and the downloads it returns. The cache gives a download
 * for a firmware address and can be cleared. Each download exposes its file, unzip folder,
 * completion and outcome.
 */
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IFirmwareCache : IDisposable
        {
            IFirmwareDownload Firmware(Uri aUri);
            void Clear();
        }

        public interface IFirmwareDownload : IDisposable
        {
            string Filename { get; }
            string UnzipPath { get; }
            bool DownloadComplete { get; }
            bool DownloadOk { get; }
            /// <summary>
            /// Reports percent progress through FirmwareRetriever's progress delegate.
            /// </summary>
            void WaitForDownloadAndUnzip(FirmwareRetriever.DDownloadProgress aProgress);
        }
    }
}
