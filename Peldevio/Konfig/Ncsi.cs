/*
 * Works out whether the internet can be reached by fetching a known text file over HTTP and
 * sorting the outcome into Online, Offline, AuthenticationRequired or NoDns. A check runs once on
 * construction and again on every Refresh, each time on a thread-pool task. A check also runs
 * synchronously whenever the network manager reports a changed adapter list. Each check aborts the
 * request before it and stores its result under iLock. ConnectionStatusChanged is raised only when
 * the status differs from the last one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Peldevio.Konfig
{
    internal class Ncsi : INcsi, IDisposable
    {
        // The environment variable KONFIG_NCSI_URI, read by each new Ncsi, replaces this address,
        // e.g. with http://127.0.0.1:<port>/Ncsi.txt; the DNS check then looks up that address's host.
        private static string NcsiServer { get { return Environment.GetEnvironmentVariable("KONFIG_NCSI_URI") ?? "http://connectivity.example/Ncsi.txt"; } }
        private const string kNcsiServerIpAddress = "203.0.113.167";
        private const uint kRetryTime = 10000;

        /// <summary>
        /// Guards iStatus and iWebRequest, which checks on different threads and Dispose all touch.
        /// </summary>
        private readonly object iLock;
        private readonly INetworkManager iNetworkManager;
        private readonly Action<Action> iRefreshAction;
        private readonly EventHandler<EventArgs> iAdapterListChanged;

        private HttpWebRequest iWebRequest;
        private ENetworkConnectivityStatus iStatus;

        private EventHandler<EventArgs> iConnectionStatusChanged;

        public Ncsi(INetworkManager aNetworkManager)
            : this (NcsiServer, aNetworkManager)
        { }

        public Ncsi(string aUri, INetworkManager aNetworkManager)
        {
            iLock = new object();
            iStatus = ENetworkConnectivityStatus.Offline;

            iNetworkManager = aNetworkManager;
            // This handler runs the check on the thread that raised the event, so that thread
            // waits for the HTTP request and any DNS lookup.
            iAdapterListChanged = (o, e) =>
            {
                CheckStatus(aUri);
            };
            iNetworkManager.AdapterListChanged += iAdapterListChanged;

            // Runs a check on a new task and calls the given callback once it has finished; both
            // the constructor and Refresh go through this.
            iRefreshAction = (done) =>
            {
                Task.Factory.StartNew(() =>
                {
                    CheckStatus(aUri);
                    done();
                });
            };
            Refresh(() => { });
        }

        public void Dispose()
        {
            iNetworkManager.AdapterListChanged -= iAdapterListChanged;
            lock (iLock)
            {
                // Aborting the in-flight request makes its pending GetResponse throw, so a check
                // in progress ends early.
                if (iWebRequest != null)
                {
                    iWebRequest.Abort();
                }
            }
        }

        public void Refresh(Action aRefreshDone)
        {
            iRefreshAction(aRefreshDone);
        }

        public ENetworkConnectivityStatus Status
        {
            get
            {
                lock (iLock)
                {
                    return iStatus;
                }
            }
        }

        public event EventHandler<EventArgs> ConnectionStatusChanged
        {
            add
            {
                iConnectionStatusChanged += value;
                // The new handler is called at once, so a subscriber learns the current status
                // without waiting for a change.
                value(this, EventArgs.Empty);
            }
            remove
            {
                iConnectionStatusChanged -= value;
            }
        }

        private void CheckStatus(string aUri)
        {
            // Offline is the result unless a later step proves otherwise, for example when the DNS
            // lookup throws a SocketException.
            ENetworkConnectivityStatus status = ENetworkConnectivityStatus.Offline;

            try
            {
                HttpWebRequest request = WebRequest.Create(aUri) as HttpWebRequest;
                // Redirects are not followed, so the response is the server's own reply and not
                // the content of a redirect target.
                request.AllowAutoRedirect = false;
                // Only the newest request is kept; the older one is aborted so overlapping checks
                // do not both stay in flight.
                lock (iLock)
                {
                    if (iWebRequest != null)
                    {
                        // cancel any previously issued web request
                        iWebRequest.Abort();
                    }
                    iWebRequest = request;
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    // Online needs both a 200 status and a body that passes ValidNcsiFile. A 302
                    // Found (not followed, so it arrives here) means the network wants a sign-in
                    // first. Any other response leaves the status Offline.
                    if (response.StatusCode == HttpStatusCode.Found)
                    {
                        status = ENetworkConnectivityStatus.AuthenticationRequired;
                    }
                    else if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (var streamReader = new StreamReader(response.GetResponseStream()))
                        {
                            string contents = streamReader.ReadToEnd();
                            if (ValidNcsiFile(contents))
                            {
                                status = ENetworkConnectivityStatus.Online;
                            }
                        }
                    }
                }
            }
            catch (WebException)
            {
                // On a failed request the host name is resolved. If the fixed address (or the host
                // itself, when it is an IP address) is missing from the results, the status is
                // NoDns. If it is among them, the status stays Offline.
                try
                {
                    string host = new Uri(aUri).Host;
                    IPAddress expected;
                    if (!IPAddress.TryParse(host, out expected))
                    {
                        expected = IPAddress.Parse(kNcsiServerIpAddress);
                    }
                    IPAddress[] ipAddresses = Dns.GetHostEntry(host).AddressList;
                    if (!ipAddresses.Contains(expected))
                    {
                        status = ENetworkConnectivityStatus.NoDns;
                    }
                }
                catch (SocketException)
                {
                    // DNS lookup failed
                }
            }

            bool statusChanged = false;
            lock (iLock)
            {
                // Comparing and writing under one lock means two checks with the same result
                // cannot both see a change. The event is raised after the lock is released, so
                // handlers on other threads that read Status are not blocked.
                statusChanged = iStatus != status;
                iStatus = status;

                UserLog.WriteLine("Checking internet connection: " + status);
            }

            if (statusChanged && iConnectionStatusChanged != null)
            {
                iConnectionStatusChanged(this, EventArgs.Empty);
            }
        }

        private bool ValidNcsiFile(string aContents)
        {
            // Splits at the first space only. "abc NCSI" gives ["abc", "NCSI"] and passes. "NCSI"
            // alone gives one part and fails. "abc NCSI x" gives ["abc", "NCSI x"] and also fails.
            string[] values = aContents.Split(new char[] { ' ' }, 2);
            if (values.Count() == 2 && values[1] == "NCSI")
            {
                return true;
            }
            return false;
        }
    }
}
