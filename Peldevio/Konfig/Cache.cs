/*
 * Fetches a file by key from cache storage, downloading it from a URI when it is missing or fails
 * its MD5 check. A download is written under the key with ".part" appended, checked against the
 * MD5 when one is given, then copied to the key itself and the part removed. Any failure leaves
 * neither key behind and faults the returned task. Fetches of a key already downloading share that
 * download's task. One lock covers the storage and the map of running downloads, and the
 * download's completion runs under it too, so Exists and Fetch wait while a finished download is
 * checked and copied.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Peldevio.Konfig
{
    public interface ICache
    {
        bool Exists(string aKey);
        Task<ICacheItem> Fetch(string aKey, Uri aUri, Action<Int64, Int64> aProgress, byte [] aValidateMd5);
    }

    public class Cache : ICache
    {
        /// <summary>
        /// Guards iStorage and iDownloading in every method and in the download continuation.
        /// </summary>
        private object iLock;
        private ICacheStorage iStorage;
        /// <summary>
        /// Keys whose download is in flight, mapped to the task each caller of Fetch gets.
        /// </summary>
        private Dictionary<string, Task<ICacheItem>> iDownloading;

        public Cache(ICacheStorage aStorage)
        {
            iLock = new object();
            iStorage = aStorage;
            iDownloading = new Dictionary<string, Task<ICacheItem>>();
        }

        public bool Exists(string aKey)
        {
            lock (iLock)
            {
                return iStorage.Exists(aKey);
            }
        }

        public Task<ICacheItem> Fetch(string aKey, Uri aUri, Action<Int64, Int64> aProgress, byte[] aValidateMd5)
        {
            lock (iLock)
            {
                // A second Fetch of a key being downloaded gets the first call's task; its own
                // aUri, aProgress and aValidateMd5 are not used.
                if (iDownloading.ContainsKey(aKey))
                {
                    return iDownloading[aKey];
                }

                var task = new TaskCompletionSource<ICacheItem>();

                if (iStorage.Exists(aKey))
                {
                    bool valid = true;
                    // With no MD5 a stored entry is accepted without being read; an error while
                    // reading or hashing counts as a mismatch.
                    if (aValidateMd5 != null)
                    {
                        try
                        {
                            using (var stream = iStorage.OpenRead(aKey))
                            {
                                using (var md5 = MD5.Create())
                                {
                                    valid = aValidateMd5.SequenceEqual(md5.ComputeHash(stream));
                                }
                            }
                        }
                        catch (Exception)
                        {
                            valid = false;
                        }
                    }
                    if (valid)
                    {
                        task.SetResult(new CacheItem(aKey, iStorage));
                        return task.Task;
                    }

                    // md5 invalid so invalidate the cache entry and start downloading a fresh copy
                    iStorage.Invalidate(aKey);
                }

                // For example, key "fw.bin" downloads into "fw.bin.part", so the key itself only
                // receives a copy that finished downloading; any part left by an earlier run is
                // deleted first.
                string tempKey = aKey + ".part";
                Stream tempStream;

                try
                {
                    iStorage.Invalidate(tempKey);
                    tempStream = iStorage.OpenWrite(tempKey);
                }
                catch (Exception ex)
                {
                    // The key is not registered as downloading, so the next Fetch tries again.
                    task.SetException(ex);
                    return task.Task;
                }

                iDownloading.Add(aKey, task.Task);

                var downloader = new Downloader();
                downloader.DownloadToStreamAsync(aUri, tempStream, aProgress).ContinueWith((t) =>
                {
                    lock (iLock)
                    {
                        // Removed first, so any Fetch made after this completion looks in storage
                        // rather than returning this task; the write stream is closed before the
                        // part is reopened for reading.
                        iDownloading.Remove(aKey);
                        tempStream.Dispose();
                        if (t.IsFaulted)
                        {
                            iStorage.Invalidate(tempKey);
                            task.SetException(t.Exception);
                            return;
                        }
                        
                        try
                        {
                            if (aValidateMd5 != null)
                            {
                                using (var stream = iStorage.OpenRead(tempKey))
                                using (var md5 = MD5.Create())
                                {
                                    if (!aValidateMd5.SequenceEqual(md5.ComputeHash(stream)))
                                    {
                                        throw new InvalidDataException("Download of " + aUri + " does not match its MD5");
                                    }
                                }
                            }
                            // The verified part is copied into the key and then deleted.
                            using (tempStream = iStorage.OpenRead(tempKey))
                            {
                                using (Stream f = iStorage.OpenWrite(aKey))
                                {
                                    tempStream.CopyTo(f);
                                }
                            }
                            iStorage.Invalidate(tempKey);
                        }
                        catch(Exception ex)
                        {
                            // Both keys are removed, so a failed check or copy leaves no partial
                            // entry under the key.
                            iStorage.Invalidate(tempKey);
                            iStorage.Invalidate(aKey);
                            task.SetException(ex);
                            return;
                        }

                        task.SetResult(new CacheItem(aKey, iStorage));
                    }
                });

                return task.Task;
            }
        }
    }
}
