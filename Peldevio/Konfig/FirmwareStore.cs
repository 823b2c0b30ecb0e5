/*
 * Reference-counts firmware download records by local filename, so every handle for the same file
 * shares one record, one retriever and one unzip. Add returns the shared record and raises its
 * count. Release lowers the count and, at zero, removes the record and deletes its zip and unzip
 * folder. A record starts either NotStarted with a retriever for a remote address, or CompleteOk
 * for a zip already on disk. WaitForDownloadAndUnzip lets the first caller download while later
 * callers wait, then unzips on demand.
 */
using System;
using System.Collections.Generic;
using System.IO;

using ICSharpCode.SharpZipLib.Zip;


namespace Peldevio.Konfig
{
    public class FirmwareStore
    {
        public FirmwareStore()
        {
            iLock = new object();
            iStore = new Dictionary<string, Entry>();
        }

        /// <summary>
        /// The factory runs only when aFilename is new, so a FirmwareRetriever is created only for
        /// the first request of a file. Later requests reuse the existing record whatever address
        /// they pass.
        /// </summary>
        public IFirmwareDownload Add(Uri aUri, string aFilename, string aUnzipPath)
        {
            return Add(aFilename, () => new Entry(new FirmwareDownload(aUri, aFilename, aUnzipPath)));
        }
       
        /// <summary>
        /// Registers a zip already on disk. If a record for the name exists, that record is shared
        /// instead, whatever its state.
        /// </summary>
        public IFirmwareDownload Add(string aFilename, string aUnzipPath)
        {
            return Add(aFilename, () => new Entry(new FirmwareDownload(aFilename, aUnzipPath)));
        }

        /// <summary>
        /// The check requires that aFirmware's filename is present with a non-zero count. Each Add
        /// must be matched by exactly one Release.
        /// </summary>
        public void Release(IFirmwareDownload aFirmware)
        {
            lock (iLock)
            {
                Assert.Check(iStore.ContainsKey(aFirmware.Filename) && iStore[aFirmware.Filename].RefCount != 0);

                Entry entry = iStore[aFirmware.Filename];

                --entry.RefCount;

                // For example, two Adds followed by two Releases move the count 1, 2, 1, 0. Only
                // the last Release removes the record and deletes its files.
                if (entry.RefCount == 0)
                {
                    // Removal and disposal both happen under the store lock, so no Add can pick up
                    // a record whose files are being deleted.
                    iStore.Remove(aFirmware.Filename);
                
                    entry.Dispose();
                }
            }
        }

        /// <summary>
        /// The check and the insert happen under one lock, so concurrent first requests for a name
        /// still create only one record.
        /// </summary>
        private IFirmwareDownload Add(string aFilename, DEntryFactory aFactory)
        {
            lock (iLock)
            {
                if (iStore.ContainsKey(aFilename))
                {
                    ++iStore[aFilename].RefCount;
                }
                else
                {
                    iStore.Add(aFilename, aFactory());
                }

                return iStore[aFilename].Firmware;
            }
        }
        
        private class Entry : IDisposable
        {
            public Entry(IFirmwareDownload aFirmware)
            {
                Firmware = aFirmware;
                // Starts at 1 because the Add that creates the entry is itself a holder.
                RefCount = 1;
            }
        
            public void Dispose()
            {
                Firmware.Dispose();
            }

            public IFirmwareDownload Firmware
            {
                get;
                private set;
            }
            
            public uint RefCount
            {
                get;
                set;
            }
        }

        private class FirmwareDownload : IFirmwareDownload, IDisposable
        {
            private enum EState
            {
                NotStarted,
                Started,
                CompleteOk,
                CompleteFail
            }
      
            public FirmwareDownload(Uri aUri, string aFilename, string aUnzipPath)
                : this(aFilename, aUnzipPath, EState.NotStarted, new FirmwareRetriever(aUri, aFilename))
            {
            }

            public FirmwareDownload(string aFilename, string aUnzipPath)
                : this(aFilename, aUnzipPath, EState.CompleteOk, null)
            {
            }

            /// <summary>
            /// With the folder gone, the existence check in WaitForDownloadAndUnzip fails on the
            /// first wait, which forces extraction from the zip.
            /// </summary>
            private FirmwareDownload(string aFilename, string aUnzipPath, EState aInitialState, FirmwareRetriever aRetriever)
            {
                iLock = new object();

                Filename = aFilename;
                UnzipPath = aUnzipPath;

                iState = aInitialState;
                iRetriever = aRetriever;

                // clear unzip path in case left over from previous failed unzip
                try { Directory.Delete(UnzipPath, true); } catch (Exception) { }
            }
        
            /// <summary>
            /// Deletes both the zip and its unzipped folder, ignoring any failure. Only the store
            /// calls this, when the last reference is released.
            /// </summary>
            public void Dispose()
            {
                // A download nobody waited for still has its retriever.
                if (iRetriever != null)
                {
                    iRetriever.Dispose();
                }

                try
                {
                    File.Delete(Filename);
                }
                catch (Exception) { }

                try
                {
                    Directory.Delete(UnzipPath, true);
                }
                catch (Exception) { }
            }

            public string Filename
            {
                get;
                private set;
            }
        
            public string UnzipPath
            {
                get;
                private set;
            }
        
            /// <summary>
            /// True for both outcomes; DownloadOk tells them apart.
            /// </summary>
            public bool DownloadComplete
            {
                get
                {
                    lock (iLock)
                    {
                        return ((iState == EState.CompleteOk) || (iState == EState.CompleteFail));
                    }
                }
            }
        
            public bool DownloadOk
            {
                get
                {
                    lock (iLock)
                    {
                        return (iState == EState.CompleteOk);
                    }
                }
            }

            /// <summary>
            /// Throws FirmwareDownloadException if the download or the extraction failed. Otherwise
            /// it extracts the zip into UnzipPath unless that folder already exists, so only the
            /// first successful waiter extracts.
            /// </summary>
            public void WaitForDownloadAndUnzip(FirmwareRetriever.DDownloadProgress aProgress)
            {
                WaitForDownload(aProgress);

                lock (iLock)
                {
                    // DownloadOk takes iLock again, which works because a C# lock is reentrant on
                    // the same thread.
                    if (!DownloadOk)
                    {
                        throw new FirmwareDownloadException("Failed to download " + Path.GetFileName(Filename));
                    }
                    else if (!Directory.Exists(UnzipPath))
                    {
                        try
                        {
                            using (FileStream source = File.OpenRead(Filename))
                            {
                                // Extraction runs while holding iLock, so other waiters on the
                                // same record block until the folder is complete.
                                ZipFile firmware = new ZipFile(source);

                                // ignoring return, assuming that any dependencies on internal file names would be caught in version.json
                                firmware.Extract(UnzipPath);

                                firmware.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            UserLog.WriteLine(string.Format("Firmware Unzip failed for {0} ({1} : {2})", Path.GetFileName(Filename), ex.GetType().ToString(), ex.Message));
                        
                            // The partial folder is removed so the next call's existence check
                            // treats the zip as not yet unzipped and tries again.
                            try { Directory.Delete(UnzipPath, true); } catch (Exception) { }
                            throw new FirmwareDownloadException("Failed to unzip " + Path.GetFileName(Filename));
                        }
                    }
            }
            }
        
            /// <summary>
            /// The first caller moves the state from NotStarted to Started and downloads outside
            /// the lock. Callers arriving while Started wait on the retriever instead. Once the
            /// download is complete, calls just report 100 and return.
            /// </summary>
            private void WaitForDownload(FirmwareRetriever.DDownloadProgress aProgress)
            {
                bool download = false;

                lock (iLock)
                {
                    if ((iState == EState.CompleteOk) || (iState == EState.CompleteFail))
                    {
                        aProgress(100);
                        return;
                    }
                    else
                    {
                        // Read before the state is overwritten, so only the caller that saw
                        // NotStarted downloads.
                        download = (iState == EState.NotStarted);

                        iState = EState.Started;
                    }
                }

                if (download)
                {
                    // Runs outside iLock so DownloadComplete and DownloadOk stay readable during
                    // the transfer.
                    bool ok = iRetriever.Download(aProgress);

                    lock (iLock)
                    {
                        iState = ok ? EState.CompleteOk : EState.CompleteFail;

                        // A completed record never uses the retriever again, because
                        // WaitForDownload returns early for both complete states.
                        iRetriever.Dispose();
                    }
                }
                else
                {
                    iRetriever.WaitOne(aProgress);
                }
            }
        
            private object iLock;
            private EState iState;
            /// <summary>
            /// Null for records made from an existing zip; these start CompleteOk and so never
            /// reach the retriever.
            /// </summary>
            private FirmwareRetriever iRetriever;
        }

        private delegate Entry DEntryFactory();

        private object iLock;
        private Dictionary<string, Entry> iStore;
    }
}
