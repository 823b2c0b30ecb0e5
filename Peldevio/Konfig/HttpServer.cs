/*
 * Serves chosen local files to devices over HTTP on the currently selected network adapter. GetUri
 * maps each filename to an opaque path under a shared lock, and HandleRequest reads that map to
 * answer requests. When the adapter list changes, the web server is rebuilt on the new address and
 * EventUriChanged tells callers to fetch fresh URIs. After Dispose, GetUri throws and adapter
 * changes are ignored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Http;

namespace Peldevio.Konfig
{
    public class HttpServer : IHttpServer, IDisposable
    {
        private object iLock;
        private bool iDisposed;
        private HttpFramework iHttpFramework;
        private Dictionary<string, string> iUriPathToFilename;

        public HttpServer()
        {
            iLock = new object();
            iDisposed = false;
            iHttpFramework = null;
            iUriPathToFilename = new Dictionary<string, string>();

            Model.Instance.AdapterListChanged += AdapterListChanged;
            SetAdapter(new IPAddress((long)Model.Instance.AdapterList.Adapter.Address()));
        }

        public event EventHandler<EventArgs> EventUriChanged;

        public string GetUri(string aFilename)
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    throw new ObjectDisposedException("HttpServer");
                }

                // The path is the MD5 of the UTF-8 filename as 32 lowercase hex characters, so a
                // filename always gives the same path, and the path outlives adapter changes
                // because the map is never cleared.
                var hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(aFilename));
                string uriPath = "";
                foreach (var b in hash)
                {
                    uriPath += b.ToString("x2");
                }

                // A repeat request for a filename finds its path already present and adds nothing.
                if (!iUriPathToFilename.ContainsKey(uriPath))
                {
                    iUriPathToFilename.Add(uriPath, aFilename);
                }
                
                return iHttpFramework.GetUri(new string[] { uriPath });
            }
        }

        public void Dispose()
        {
            lock (iLock)
            {
                // Calling Dispose a second time throws rather than returning.
                if (iDisposed)
                {
                    throw new ObjectDisposedException("HttpServer");
                }

                if (iHttpFramework != null)
                {
                    iHttpFramework.Dispose();
                    iHttpFramework = null;
                }

                iDisposed = true;
            }

            // Unsubscribing happens after the lock is released; a change event arriving in between
            // reaches SetAdapter, which sees iDisposed and returns.
            Model.Instance.AdapterListChanged -= AdapterListChanged;
        }

        private void SetAdapter(IPAddress aAddress)
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }

                // The old server is disposed before a new one is created on the new address with
                // the same fixed arguments.
                if (iHttpFramework != null)
                {
                    iHttpFramework.Dispose();
                    iHttpFramework = null;
                }

                iHttpFramework = new HttpFramework(HandleRequest, 10, 50016, aAddress.ToString());
                iHttpFramework.Start();
            }

            // The event is raised outside the lock, and URIs handed out earlier still carry the
            // old address, so subscribers need to call GetUri again.
            var handler = EventUriChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void AdapterListChanged(object sender, EventArgs e)
        {
            SetAdapter(new IPAddress((long)Model.Instance.AdapterList.Adapter.Address()));
        }

        private Task HandleRequest(IDictionary<string, object> aEnvironment)
        {
            return Task.Factory.StartNew(() =>
            {
                var uriPath = (aEnvironment["owin.RequestPath"] as string);
                // The request path starts with a slash, so "/3f2a..." becomes "3f2a...", the key
                // form stored by GetUri.
                uriPath = uriPath.Substring(1);
                var responseHeaders = aEnvironment["owin.ResponseHeaders"] as IDictionary<string, string[]>;
                var responseBody = aEnvironment["owin.ResponseBody"] as Stream;
                
                string filename;
                lock (iLock)
                {
                    iUriPathToFilename.TryGetValue(uriPath, out filename);
                }

                // Unknown paths get 404 with an empty body; a mapped file that cannot be read gets
                // 500.
                if (filename == null)
                {
                    aEnvironment["owin.ResponseStatusCode"] = 404;
                    responseHeaders["Content-Length"] = new string[] { "0" };
                    return;
                }

                byte[] file;
                try
                {
                    // The whole file is loaded into memory and written in one call after the
                    // length header is set.
                    file = File.ReadAllBytes(filename);
                }
                catch (Exception)
                {
                    aEnvironment["owin.ResponseStatusCode"] = 500;
                    responseHeaders["Content-Length"] = new string[] { "0" };
                    return;
                }

                aEnvironment["owin.ResponseStatusCode"] = 200;
                responseHeaders["Content-Length"] = new string[] { file.Length.ToString() };
                responseBody.Write(file, 0, file.Length);
            });
        }
    }
}
