/*
 * Downloads one firmware file to a local file, reporting percent complete. The download goes to
 * a ".part" file that is moved into place only when complete, so a partial file never takes the
 * local name. Download runs the transfer on the caller's thread and returns whether it succeeded.
 * WaitOne lets other callers follow its progress and returns once the transfer has ended and the
 * owner has disposed the retriever, which it does after recording the outcome.
 * Progress stays below 100 until the transfer has ended; each caller then gets 100 once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Peldevio.Konfig
{
    public class FirmwareRetriever : IDisposable
    {
        public delegate void DDownloadProgress(uint aPercent);

        private object iLock;
        private Uri iUri;
        private string iLocalFile;
        private List<DDownloadProgress> iListeners;
        private uint iPercent;
        private bool iComplete;
        private bool iDisposed;
        private WebRequest iRequest;

        public FirmwareRetriever(Uri aUri, string aLocalFile)
        {
            iLock = new object();
            iUri = aUri;
            iLocalFile = aLocalFile;
            iListeners = new List<DDownloadProgress>();
        }

        public void Dispose()
        {
            lock (iLock)
            {
                if (iRequest != null && !iComplete)
                {
                    iRequest.Abort();
                }
                iDisposed = true;
                Monitor.PulseAll(iLock);
            }
        }

        public bool Download(DDownloadProgress aProgress)
        {
            string part = iLocalFile + ".part";
            bool ok = false;
            lock (iLock)
            {
                iListeners.Add(aProgress);
                iRequest = WebRequest.Create(iUri);
            }
            try
            {
                using (var response = iRequest.GetResponse())
                using (var body = response.GetResponseStream())
                using (var file = File.Create(part))
                {
                    long total = response.ContentLength;
                    long received = 0;
                    byte[] buffer = new byte[64 * 1024];
                    int count;
                    while ((count = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        file.Write(buffer, 0, count);
                        received += count;
                        if (total > 0)
                        {
                            Report((uint)Math.Min(99, received * 100 / total));
                        }
                    }
                }
                File.Delete(iLocalFile);
                File.Move(part, iLocalFile);
                ok = true;
            }
            catch (Exception ex)
            {
                UserLog.WriteLine("Firmware download failed for " + iUri + ": " + ex.Message);
                try { File.Delete(part); } catch (Exception) { }
            }
            lock (iLock)
            {
                iComplete = true;
                iListeners.Clear();
                Monitor.PulseAll(iLock);
            }
            aProgress(100);
            return ok;
        }

        public void WaitOne(DDownloadProgress aProgress)
        {
            lock (iLock)
            {
                if (!iComplete || !iDisposed)
                {
                    iListeners.Add(aProgress);
                    while (!iComplete || !iDisposed)
                    {
                        Monitor.Wait(iLock);
                    }
                }
            }
            aProgress(100);
        }

        private void Report(uint aPercent)
        {
            DDownloadProgress[] listeners;
            lock (iLock)
            {
                if (aPercent == iPercent)
                {
                    return;
                }
                iPercent = aPercent;
                listeners = iListeners.ToArray();
            }
            foreach (var listener in listeners)
            {
                listener(aPercent);
            }
        }
    }
}
