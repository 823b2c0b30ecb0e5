/*
 * A feed fetches its address when SetUri is called, on every Refresh and every update interval
 * (milliseconds; 0 polls only on SetUri and Refresh). The last content is kept, with the address
 * it came from, under the feed's name in the cache storage. EventChanged is raised when the content
 * differs from the last content raised, and from the stored copy when the address cannot be
 * reached, so a feed read once still works offline. EventNotFound is raised when the address
 * answers 404. Fetches run one at a time on the thread pool; no event is raised after Dispose.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Peldevio.Konfig
{
    public class Feed : IFeed
    {
        private const int kTimeout = 30000;

        /// <summary>
        /// Guards iUri, iContent, iDisposed and timer changes; it is held only briefly and never
        /// across the network call.
        /// </summary>
        private object iLock;
        /// <summary>
        /// Held for a whole fetch, so timer and Refresh fetches run one at a time and raise their
        /// events in fetch order.
        /// </summary>
        private object iFetchLock;
        private string iName;
        private uint iUpdateInterval;
        private ICacheStorage iCache;
        private Timer iTimer;
        private string iUri;
        private byte[] iContent;
        private bool iDisposed;

        public Feed(string aName, uint aUpdateInterval, ICacheStorage aCache)
        {
            iLock = new object();
            iFetchLock = new object();
            iName = aName;
            iUpdateInterval = aUpdateInterval;
            iCache = aCache;
            // Created with no due time, so nothing is fetched until SetUri starts it.
            iTimer = new Timer(s => Fetch());
        }

        public void Dispose()
        {
            lock (iLock)
            {
                // Set under iLock, so a fetch that reaches its final check later drops its result;
                // a fetch already on the network still runs to its end.
                iDisposed = true;
                iTimer.Dispose();
            }
        }

        public event EventHandler EventChanged;
        public event EventHandler EventNotFound;

        public void SetUri(string aUri)
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }
                // A new address drops the old content, so Read returns nothing and the first
                // content from the new address always raises EventChanged.
                if (aUri != iUri)
                {
                    iUri = aUri;
                    iContent = null;
                }
                // Fetches at once and then every interval; an interval of 0 maps to Infinite,
                // which gives just this one fetch.
                iTimer.Change(0, (iUpdateInterval == 0) ? Timeout.Infinite : (long)iUpdateInterval);
            }
        }

        public void Refresh(Action aCallback)
        {
            // The callback runs on the pool thread after Fetch, so after any event it raised, and
            // it also runs when nothing was fetched.
            Task.Factory.StartNew(() =>
            {
                Fetch();
                if (aCallback != null)
                {
                    aCallback();
                }
            });
        }

        public void Read(IFeedReader aReader)
        {
            byte[] content;
            string uri;
            // Content and address are taken together under the lock, and the reader runs outside
            // it so a slow reader holds up no fetch.
            lock (iLock)
            {
                content = iContent;
                uri = iUri;
            }
            if (content != null)
            {
                aReader.Read(new MemoryStream(content, false), uri);
            }
        }

        private void Fetch()
        {
            lock (iFetchLock)
            {
                string uri;
                lock (iLock)
                {
                    // Snapshotted so it can be compared after the fetch: a result for an address
                    // that SetUri has since replaced is dropped.
                    uri = iUri;
                }
                if (string.IsNullOrEmpty(uri))
                {
                    return;
                }

                byte[] content = null;
                bool notFound = false;
                try
                {
                    var request = WebRequest.Create(uri);
                    request.Timeout = kTimeout;
                    using (var response = request.GetResponse())
                    using (var body = response.GetResponseStream())
                    using (var ms = new MemoryStream())
                    {
                        body.CopyTo(ms);
                        content = ms.ToArray();
                    }
                    Store(uri, content);
                }
                catch (Exception ex)
                {
                    var response = (ex is WebException) ? ((WebException)ex).Response as HttpWebResponse : null;
                    // A 404 gives no content and no stored fallback; any other failure, such as a
                    // timeout or another status, falls back to the stored copy for the same
                    // address.
                    notFound = (response != null && response.StatusCode == HttpStatusCode.NotFound);
                    UserLog.WriteLine("Feed " + iName + " unavailable from " + uri + ": " + ex.Message);
                    content = notFound ? null : Load(uri);
                }

                EventHandler handler = null;
                lock (iLock)
                {
                    if (iDisposed || uri != iUri)
                    {
                        return;
                    }
                    // NotFound takes priority; otherwise EventChanged fires only for bytes that
                    // differ from the last content, so a stored fallback equal to it raises
                    // nothing.
                    if (notFound)
                    {
                        handler = EventNotFound;
                    }
                    else if (content != null && (iContent == null || !content.SequenceEqual(iContent)))
                    {
                        iContent = content;
                        handler = EventChanged;
                    }
                }
                if (handler != null)
                {
                    // Raised outside iLock, so handlers may call Read or SetUri, but inside
                    // iFetchLock, so the next fetch waits until the handlers return.
                    handler(this, EventArgs.Empty);
                }
            }
        }

        // Stored as the address, a newline, then the content.
        private void Store(string aUri, byte[] aContent)
        {
            try
            {
                // For example, a 5-byte address is stored as those 5 UTF-8 bytes, then the newline
                // at byte 5, then the content from byte 6.
                iCache.Write(iName, Encoding.UTF8.GetBytes(aUri + "\n").Concat(aContent).ToArray());
            }
            catch (Exception ex)
            {
                UserLog.WriteLine("Feed " + iName + " not stored: " + ex.Message);
            }
        }

        private byte[] Load(string aUri)
        {
            try
            {
                if (iCache.Exists(iName))
                {
                    byte[] data = iCache.Read(iName);
                    // The first 0x0A byte ends the address; UTF-8 never uses that byte inside a
                    // multi-byte character.
                    int newline = Array.IndexOf(data, (byte)'\n');
                    // A copy stored for another address counts as no copy, so Fetch gets null and
                    // raises no event.
                    if (newline >= 0 && Encoding.UTF8.GetString(data, 0, newline) == aUri)
                    {
                        return data.Skip(newline + 1).ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                UserLog.WriteLine("Feed " + iName + " stored copy unreadable: " + ex.Message);
            }
            return null;
        }
    }
}
