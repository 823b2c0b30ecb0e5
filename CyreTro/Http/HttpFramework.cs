/*
 * Runs an OWIN server built by Owin.ServerFactory on a chosen address and port, and rebuilds it
 * whenever Start, Port or Address calls for it. Every rebuild is a RestartServer continuation
 * chained onto iRestartServer, so rebuilds run one at a time in call order. iRestarting marks a
 * rebuild in progress and iRestartAgain asks the running one to loop once more, which folds
 * changes made meanwhile into a single extra pass. The server hands back optional suspend, resume
 * and diagnostics delegates through the properties dictionary, and Suspend, Resume and
 * GetTcpDiagnostics call them outside iLock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using CyreTro.Tcp;

namespace CyreTro.Http
{
    public class HttpFramework : IDisposable
    {
        readonly Func<IDictionary<string, object>, Task> iRequestHandler;
        readonly uint iMaxConnections;

        // Initial values

        uint iPort;
        IPAddress iAddress;
        string iHost;
        bool iStarted;
        bool iRestarting;
        bool iRestartAgain;
        readonly object iLock;

        // Objects recreated on restart

        IDisposable iServer;
        Action iSuspendAction;
        Action iResumeAction;
        Func<IEnumerable<ITcpSessionDiagnostics>> iTcpDiagnosticsFunction;
        IDictionary<string, object> iProperties;

        Task iRestartServer;

        public HttpFramework(Func<IDictionary<string, object>, Task> aRequestHandler, uint aMaxConnections, uint aPort, string aAddress) : this(aRequestHandler, aMaxConnections, aPort, IPAddress.Parse(aAddress))
        {
        }

        HttpFramework(Func<IDictionary<string, object>, Task> aRequestHandler, uint aMaxConnections, uint aPort, IPAddress aAddress)
        {
            iRequestHandler = aRequestHandler;
            iMaxConnections = aMaxConnections;

            iAddress = aAddress;
            iPort = aPort;
            iSuspendAction = (() => { });
            iResumeAction = (() => { });
            iHost = GetHost(iAddress);
            iStarted = false;
            iRestarting = false;
            iRestartAgain = false;
            iLock = new object();

            // A no-op task heads the chain, so the first ContinueWith has something to follow.
            iRestartServer = Task.Factory.StartNew(() => { });

            // With port 0, one server is built synchronously to learn the port it ends up on and
            // is then disposed; Start later builds on that port. If creation fails, Wait throws an
            // AggregateException out of the constructor.
            if (iPort == 0)
            {
                iRestartServer = iRestartServer.ContinueWith(RestartServer);
                iRestartServer.Wait();
                iServer.Dispose();
                iServer = null;
            }
        }

        public HttpFramework(Func<IDictionary<string, object>, Task> aRequestHandler, uint aMaxConnections, uint aPort) : this(aRequestHandler, aMaxConnections, aPort, IPAddress.Any)
        {
        }

        public HttpFramework(Func<IDictionary<string, object>, Task> aRequestHandler, uint aMaxConnections) : this(aRequestHandler, aMaxConnections, 0, IPAddress.Any)
        {
        }

        static IPAddress GetIpAddress(string aValue)
        {
            IPAddress address = IPAddress.Any;
            // Null or empty gives IPAddress.Any; text that does not parse gives null, since
            // TryParse sets its out value to null on failure, and a null address makes
            // RestartServer leave no server running.
            if (!String.IsNullOrEmpty(aValue))
                IPAddress.TryParse(aValue, out address);
            return (address);
        }

        static string GetHost(IPAddress aAddress)
        {
            return ((aAddress == null) ? null : ((aAddress == IPAddress.Any) ? "localhost" : aAddress.ToString()));
        }

        void RestartServer(Task aTask)
        {
            while (true)
            {
                // Each pass disposes the server from the previous pass before building another, so
                // at most one exists at a time.
                if (iServer != null)
                    iServer.Dispose();

                iProperties = new Dictionary<string, object>();
                List<IDictionary<string, object>> addresses = new List<IDictionary<string, object>>();
                Dictionary<string, object> address = new Dictionary<string, object>();

                lock (iLock)
                {
                    if (iAddress == null)
                    {
                        // Not started.
                        iServer = null;
                        iRestarting = false;
                        iRestartAgain = false;
                        break;
                    }

                    if (iAddress == IPAddress.Any)
                        address.Add("host", string.Empty);
                    else
                        address.Add("host", iHost);

                    address.Add("scheme", "http");
                    // The address dictionary is kept in a local so the port can be read back from
                    // it after Create when 0 was asked for.
                    address.Add("port", iPort.ToString());
                    address.Add("path", string.Empty);
                }

                addresses.Add(address);
                iProperties.Add("host.Addresses", addresses);

                iProperties.Add("cyretro.MaxConnections", iMaxConnections);

                try
                {
                    iServer = Owin.ServerFactory.Create(iRequestHandler, iProperties);
                }
                catch (Exception)
                {
                    lock (iLock)
                    {
                        iServer = null;
                        // A change made meanwhile is tried at once; else a later one restarts it.
                        if (!iRestartAgain)
                        {
                            iRestarting = false;
                            // Rethrowing faults this continuation; the next ContinueWith in the
                            // chain still runs, and the constructor's Wait reports the failure.
                            throw;
                        }
                        iRestartAgain = false;
                    }
                    continue;
                }

                // Post beginning of server, update variables.

                lock (iLock)
                {
                    // These delegates are whatever the server placed in iProperties during Create;
                    // missing ones fall back to no-ops, or to null for diagnostics, which
                    // GetTcpDiagnostics treats as none.
                    if (iProperties.ContainsKey("cyretro.SuspendAction"))
                        iSuspendAction = (iProperties["cyretro.SuspendAction"] as Action);
                    else
                        iSuspendAction = (() => { });

                    if (iProperties.ContainsKey("cyretro.ResumeAction"))
                        iResumeAction = (iProperties["cyretro.ResumeAction"] as Action);
                    else
                        iResumeAction = (() => { });

                    if (iProperties.ContainsKey("cyretro.TcpDiagnosticsFunction"))
                        iTcpDiagnosticsFunction = (iProperties["cyretro.TcpDiagnosticsFunction"] as Func<IEnumerable<ITcpSessionDiagnostics>>);
                    else
                        iTcpDiagnosticsFunction = null;

                    // Adopts the port the server left in the address entry, for example "51234"
                    // when 0 was requested.
                    if (iPort == 0)
                        iPort = uint.Parse(address["port"] as string);

                    // If Port or Address changed during this pass, the loop runs again: the server
                    // just built is disposed at the top and rebuilt with the new values.
                    if (!iRestartAgain)
                    {
                        // IP change processed.
                        iRestarting = false;
                        break;
                    }
                    else
                        iRestartAgain = false;
                }
            }
        }

        public IEnumerable<ITcpSessionDiagnostics> GetTcpDiagnostics()
        {
            Func<IEnumerable<ITcpSessionDiagnostics>> function;
            lock (iLock)
            {
                // N.B. This call could take place between the lock sections in RestartServer, which would return null (and be a bit confusing).

                function = iTcpDiagnosticsFunction;
            }
            // The delegate was copied under the lock and runs outside it, so slow diagnostics do
            // not hold up restarts or setters.
            if (function != null)
                return (function());
            return Enumerable.Empty<ITcpSessionDiagnostics>();
        }

        public void Suspend()
        {
            bool started;
            Action action;
            lock (iLock)
            {
                started = iStarted;
                action = iSuspendAction;
            }
            // Acts only once Start has run, and the action is invoked outside iLock.
            if (started)
                action();
        }

        public void Resume()
        {
            bool started;
            Action action;
            lock (iLock)
            {
                started = iStarted;
                action = iResumeAction;
            }
            if (started)
            {
                action();
                // After resuming, the port is re-read from the first entry of host.Addresses in
                // the current properties, so iPort follows whatever the server stored there; this
                // updates iPort without chaining a restart.
                var addresses = iProperties["host.Addresses"] as List<IDictionary<string, object>>;
                IDictionary<string, object> address = addresses[0];
                uint port = uint.Parse(address["port"] as string);

                lock (iLock)
                {
                    iPort = port;
                }
            }
        }

        public void Start()
        {
            lock (iLock)
            {
                // Start is idempotent; it only queues the first build and returns before the
                // server exists.
                if (iStarted)
                    return;
                iRestarting = true;
                // ContinueWith with default options runs whether the earlier task succeeded or
                // faulted, so a failed build does not block this one.
                iRestartServer = iRestartServer.ContinueWith(RestartServer);
                iStarted = true;
            }
        }

        public uint Port
        {
            get
            {
                lock (iLock)
                {
                    if (iPort == 0)
                        iRestartServer.Wait();
                    return iPort;
                }
            }
            set
            {
                lock (iLock)
                {
                    // Zero is ignored, as is the current value; setting 8080 while already on 8080
                    // changes nothing.
                    if (value == 0)
                        return;

                    if (iPort == value)
                        return;

                    iPort = value;
                    // Before Start the new port is only stored, and the first build uses it.
                    if (!iStarted)
                        return;

                    // A running rebuild re-reads iPort when it loops, so several changes during
                    // one rebuild cost one extra pass that uses the last value set.
                    if (iRestarting)
                        iRestartAgain = true;
                    else
                    {
                        iRestarting = true;
                        iRestartServer = iRestartServer.ContinueWith(RestartServer);
                    }
                }
            }
        }

        public string Address
        {
            get
            {
                lock (iLock)
                {
                    // Both an unset address and IPAddress.Any read back as null.
                    return ((iAddress == null || iAddress == IPAddress.Any) ? null : iAddress.ToString());
                }
            }
            set
            {
                lock (iLock)
                {
                    IPAddress address = GetIpAddress(value);
                    if (iAddress == address)
                        return;

                    iAddress = address;
                    iHost = GetHost(address);
                    if (!iStarted)
                        return;

                    if (iRestarting)
                        iRestartAgain = true;
                    else
                    {
                        iRestarting = true;
                        iRestartServer = iRestartServer.ContinueWith(RestartServer);
                    }
                }
            }
        }

        public string GetUri(IEnumerable<string> aPath)
        {
            lock (iLock)
            {
                if (iAddress == null)
                    return null;
                if (iPort == 0)
                    iRestartServer.Wait();
                return String.Format("http://{0}:{1}/{2}", iHost, iPort, String.Join("/", aPath));
            }
        }

        public void Dispose()
        {
            // A restart still pending (Start, Port or Address just set) would start a server after
            // this one is gone: with no address it starts none, and it is waited for.
            lock (iLock)
            {
                iAddress = null;
            }
            ((IAsyncResult)iRestartServer).AsyncWaitHandle.WaitOne();
            lock (iLock)
            {
                if (iServer != null)
                {
                    iServer.Dispose();
                    iServer = null;
                }
            }
        }
    }
}
