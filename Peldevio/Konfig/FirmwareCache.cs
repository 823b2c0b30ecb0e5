/*
 * Maps firmware download addresses to zip files in a Cache folder under the application data path.
 * It hands out handles that share one FirmwareStore, so each file is downloaded and unzipped once
 * however many callers ask for it. Zips already in the folder at startup are registered as
 * finished downloads. A Temp folder beneath the cache holds their unzipped contents and is wiped
 * on construction and on Dispose. Every handle holds one store reference, and the cache keeps an
 * extra handle per file until Clear releases them.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;


namespace Peldevio.Konfig
{
    public class FirmwareDownloadException : Exception
    {
        public FirmwareDownloadException(string aMsg)
            : base(aMsg)
        {
        }
    }

    public class FirmwareCache : IFirmwareCache, IDisposable
    {
        public FirmwareCache(string aApplicationDataPath)
        {
            iLock = new object();
            iStore = new FirmwareStore();
            iCache = new Dictionary<string, FirmwareDownload>();

            iCachePath = Path.Combine(aApplicationDataPath, "Cache");

            try
            {
                if (!Directory.Exists(iCachePath))
                {
                    Directory.CreateDirectory(iCachePath);
                }

                // Temp is emptied on every start, so unzipped folders never outlive a session.
                // They are recreated from the zips the first time a download is waited on.
                iUnzipPath = Path.Combine(iCachePath, "Temp");

                if (Directory.Exists(iUnzipPath))
                {
                    Directory.Delete(iUnzipPath, true);
                }

                Directory.CreateDirectory(iUnzipPath);
            }
            catch (Exception) { }

            // Each existing zip becomes a completed record keyed by its full path. For example,
            // Cache\fw.zip unzips to Cache\Temp\fw.
            foreach (string filename in Directory.GetFiles(iCachePath, "*.zip"))
            {
                iCache.Add(filename, new FirmwareDownload(iStore, filename, UnzipPath(filename)));
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(iUnzipPath, true);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds a new handle on every call, and each handle takes one more reference in the
        /// store. The first time a filename is seen, the cache also takes a handle of its own. A
        /// record therefore lasts until every handle, including the cache's, has been released.
        /// </summary>
        public IFirmwareDownload Firmware(Uri aUri)
        {
            FirmwareDownload result;

            lock (iLock)
            {
                // Only the last path segment of the address is used. Two addresses ending in the
                // same file name share one cache entry and one download.
                string filename = Filename(aUri);

                result = new FirmwareDownload(iStore, aUri, filename, UnzipPath(filename));

                if (!iCache.ContainsKey(filename))
                {
                    iCache.Add(filename, new FirmwareDownload(iStore, aUri, filename, UnzipPath(filename)));
                }
            }

            return result;
        }

        /// <summary>
        /// Releases only the cache's own handles. Files still referenced by handles given to
        /// callers stay on disk until those handles are released too.
        /// </summary>
        public void Clear()
        {
            lock (iLock)
            {
                foreach (FirmwareDownload download in iCache.Values)
                {
                    download.Dispose();
                }

                iCache.Clear();
            }
        }

        private string Filename(Uri aUri)
        {
            // The query string is not part of AbsolutePath, so it never affects the local name.
            return Path.Combine(iCachePath, Path.GetFileName(aUri.AbsolutePath));
        }

        private string UnzipPath(string aFilename)
        {
            return Path.Combine(iUnzipPath, Path.GetFileNameWithoutExtension(aFilename));
        }

        /// <summary>
        /// Thin handle whose Dispose gives back exactly one store reference. The first constructor
        /// asks the store for a remote download record, and the second registers a zip already on
        /// disk as complete.
        /// </summary>
        private class FirmwareDownload : IFirmwareDownload, IDisposable
        {
            public FirmwareDownload(FirmwareStore aStore, Uri aUri, string aFilename, string aUnzipPath)
            {
                iStore = aStore;
                iFirmware = iStore.Add(aUri, aFilename, aUnzipPath);
            }

            public FirmwareDownload(FirmwareStore aStore, string aFilename, string aUnzipPath)
            {
                iStore = aStore;
                iFirmware = iStore.Add(aFilename, aUnzipPath);
            }
        
            public void Dispose()
            {
                iStore.Release(iFirmware);
                // Cleared so the handle no longer points at a record the store may already have
                // deleted.
                iFirmware = null;
            }

            public string Filename
            {
                get
                {
                    return iFirmware.Filename;
                }
            }
        
            public string UnzipPath
            {
                get
                {
                    return iFirmware.UnzipPath;
                }
            }
        
            public bool DownloadComplete
            {
                get
                {
                    return iFirmware.DownloadComplete;
                }
            }
        
            public bool DownloadOk
            {
                get
                {
                    return iFirmware.DownloadOk;
                }
            }

            public void WaitForDownloadAndUnzip(FirmwareRetriever.DDownloadProgress aProgress)
            {
                iFirmware.WaitForDownloadAndUnzip(aProgress);
            }

            private FirmwareStore iStore;
            private IFirmwareDownload iFirmware;
        }

        /// <summary>
        /// Guards iCache only; the store has its own lock.
        /// </summary>
        private object iLock;
        private FirmwareStore iStore;
        private Dictionary<string, FirmwareDownload> iCache;
        private string iCachePath;
        private string iUnzipPath;
    }
}
