/*
 * Hosts an application given as a function from an environment dictionary to a Task, on
 * HttpServers built from the host.Addresses property. The constructor reads its settings from
 * aProperties and creates an HttpServer on IPAddress.Any for an empty host, or one per IPv4
 * address the host name resolves to. It writes the port each entry ends up with back into that
 * entry and publishes suspend, resume and diagnostics delegates in the same dictionary. Every
 * HttpServer sends its requests to Process, which wraps them in an OwinEnvironment and calls the
 * callback when the app's Task ends.
 */
using System;
using System.Threading;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using CyreTro.Http;
using CyreTro.Tcp;

namespace CyreTro.Http.Owin
{
    class OwinServer : IHttpSessionHandler, IDisposable
    {
        /// <summary>
        /// Used when cyretro.MaxConnections is absent; the setting must be a boxed uint, so an int
        /// value is rejected.
        /// </summary>
        private const uint kDefaultMaxConnections = 100u;
        readonly Func<IDictionary<string, object>, Task> iApp;
        readonly IDictionary<string, object> iProperties;
        /// <summary>
        /// Every server created, in creation order; suspend, resume, diagnostics and Dispose all
        /// walk this list.
        /// </summary>
        readonly List<HttpServer> iServers;

        public OwinServer(Func<IDictionary<string, object>, Task> aApp, IDictionary<string, object> aProperties)
        {
            iApp = aApp;
            iProperties = aProperties;
            iServers = new List<HttpServer>();

            uint maxConnections = kDefaultMaxConnections;
            object value;
            if (iProperties.TryGetValue("cyretro.MaxConnections", out value))
            {
                if (value is uint)
                    maxConnections = (uint)value;
                else
                    throw new ApplicationException("cyretro.MaxConnections property invalid");
            }

            // host.Addresses : list of IDictionary<,>
            // each IDictionary has host : string and port : string entries for the host/port to listen on (reference addresses).

            if (!iProperties.TryGetValue("host.Addresses", out value))
                throw new ApplicationException("host.Addresses property not set");
            IList<IDictionary<string, object>> addresses = value as IList<IDictionary<string, object>>;
            if (addresses == null)
                throw new ApplicationException("host.Addresses property invalid");

            // Maps each address entry to its own servers, so ResumeAction can rewrite that entry's
            // port.
            Dictionary<IDictionary<string, object>, IList<HttpServer>> serverLookup = new Dictionary<IDictionary<string, object>, IList<HttpServer>>();

            foreach (IDictionary<string, object> address in addresses)
            {
                if (!address.TryGetValue("host", out value))
                    throw new ApplicationException("host property not set");
                string hostname = value as string;
                if (hostname == null)
                    throw new ApplicationException("host property invalid");

                if (!address.TryGetValue("port", out value))
                    throw new ApplicationException("port property not set");
                int port = 0;
                // The port must be a string: a boxed int becomes null under 'as', so TryParse
                // fails. '0' passes the range check.
                if (!int.TryParse(value as string, out port))
                    throw new ApplicationException("port property invalid");
                if (port < 0 || port > 65535)
                    throw new ApplicationException("port property invalid");

                List<HttpServer> servers = new List<HttpServer>();
                serverLookup[address] = servers;

                if (hostname.Length == 0)
                {
                    HttpServer server = new HttpServer(IPAddress.Any, (uint)port, maxConnections, this);
                    servers.Add(server);
                    iServers.Add(server);
                    port = (int)server.Port; // In case value was allocated by server constructor.
                    address["port"] = port.ToString();
                }
                else
                {
                    // The host name is resolved through DNS and only IPv4 results are used. A name
                    // with none creates no server for that entry and raises no error.
                    IPAddress[] localHostAddresses = Dns.GetHostAddresses(hostname);
                    IEnumerable<IPAddress> localIpV4Addresses = GetIpV4Addresses(localHostAddresses);

                    if (localIpV4Addresses.Any())
                    {
                        // The first address takes the requested port, and the others are created
                        // with the port the first server reports.
                        IPAddress localAddress = localIpV4Addresses.First();
                        HttpServer server = new HttpServer(localAddress, (uint)port, maxConnections, this);
                        servers.Add(server);
                        iServers.Add(server);
                        port = (int)server.Port; // In case value was allocated by server constructor.
                        address["port"] = port.ToString();

                        servers.Add(server);
                        foreach (IPAddress localIpV4Address in localIpV4Addresses.Skip(1))
                        {
                            server = new HttpServer(localIpV4Address, (uint)port, maxConnections, this);
                            iServers.Add(server);
                            servers.Add(server);
                        }
                    }
                }
            }

            // Stored in aProperties so the host can later suspend or resume every server.
            iProperties["cyretro.SuspendAction"] = new Action(() =>
            {
                foreach (var server in iServers)
                {
                    server.Suspend();
                }
            });

            iProperties["cyretro.ResumeAction"] = new Action(() =>
            {
                foreach (var server in iServers)
                {
                    server.Resume();
                }
                // Refreshes each entry's port string from its first server so that it matches what
                // that server reports after Resume.
                foreach (IDictionary<string, object> address in addresses)
                {
                    IList<HttpServer> servers = serverLookup[address];
                    if (servers.Count > 0)
                        address["port"] = serverLookup[address][0].Port.ToString();
                }
            });

            // The sequence is lazy: each server's diagnostics are read only when it is enumerated.
            iProperties["cyretro.TcpDiagnosticsFunction"] = new Func<IEnumerable<ITcpSessionDiagnostics>>(GetTcpDiagnostics);
        }

        private IEnumerable<ITcpSessionDiagnostics> GetTcpDiagnostics()
        {
            foreach (var server in iServers)
            {
                foreach (ITcpSessionDiagnostics entry in server.GetTcpDiagnostics())
                {
                    yield return entry;
                }
            }
        }

        private IEnumerable<IPAddress> GetIpV4Addresses(IEnumerable<IPAddress> aAddresses)
        {
            foreach (IPAddress address in aAddresses)
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    yield return address;
            }
        }

        /// <summary>
        /// A null Task is answered with 404 at once; otherwise aCallback waits for the Task to
        /// finish.
        /// </summary>
        public void Process(IHttpRx aRequest, IHttpTxHandler aResponseHandler, CancellationToken aCancellationToken, Action aCallback)
        {
            OwinEnvironment environment = new OwinEnvironment(aRequest, aResponseHandler, aCancellationToken, aCallback);
            Task task = iApp(environment);
            if (task == null)
            {
                environment.SetStatusCode(404);
                aCallback();
            }
            else
            {
                // Wait rethrows the Task's fault here. The stack trace goes to the console and the
                // status is set to 500 before completion.
                task.ContinueWith((t) =>
                {
                    try
                    {
                        t.Wait();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.StackTrace);
                        // The app failed: the client is told so, as when it throws at once.
                        environment.SetStatusCode(500);
                    }
                    // Runs after success and failure alike, so HttpServer always reaches Complete
                    // for this request.
                    aCallback();
                });
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Disposes every server created by the constructor, across all address entries.
            foreach (var server in iServers) 
            {
                server.Dispose();
            }
        }

        #endregion
    }
}
