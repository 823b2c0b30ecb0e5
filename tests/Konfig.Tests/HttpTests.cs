/*
 * Tests the embedded HTTP server in two ways. The first goes through the OWIN server factory,
 * which takes an app function and listening addresses and answers with that function. The second
 * starts HttpFramework on a port already in use and then gives it another. Answer writes a
 * plain-text reply with its length for both tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Http.Owin;
using Xunit;

namespace Konfig.Tests
{
    public class HttpTests
    {
        static Task Answer(IDictionary<string, object> aEnvironment, string aText)
        {
            byte[] body = Encoding.UTF8.GetBytes(aText);
            var headers = (IDictionary<string, string[]>)aEnvironment["owin.ResponseHeaders"];
            headers["Content-Length"] = new[] { body.Length.ToString() };
            headers["Content-Type"] = new[] { "text/plain" };
            ((Stream)aEnvironment["owin.ResponseBody"]).Write(body, 0, body.Length);
            return Task.FromResult(0);
        }

        [Fact]
        public void OwinServerFactoryServesAppFunction()
        {
            // Port 0 asks for any free port, and the factory writes the port it got back into this
            // dictionary, which the test reads to build its address.
            var address = new Dictionary<string, object> { { "host", "127.0.0.1" }, { "port", "0" } };
            var properties = new Dictionary<string, object>
            {
                { "host.Addresses", new List<IDictionary<string, object>> { address } },
                { "cyretro.MaxConnections", 4u }
            };
            Func<IDictionary<string, object>, Task> app = e =>
            {
                string body = new StreamReader((Stream)e["owin.RequestBody"]).ReadToEnd();
                // The echo joins method, path and request body, so "POST /echo data" proves that
                // all three reached the app.
                return Answer(e, e["owin.RequestMethod"] + " " + e["owin.RequestPath"] + " " + body);
            };
            using (ServerFactory.Create(app, properties))
            {
                string uri = "http://127.0.0.1:" + address["port"] + "/echo";
                Assert.NotEqual("0", address["port"]);
                using (var client = new WebClient())
                    Assert.Equal("POST /echo data", client.UploadString(uri, "data"));
            }

            // An app whose task fails answers 500.
            address["port"] = "0";
            // The port was set back to 0 just above, so this server also picks a fresh port and
            // writes it back. WebClient raises the 500 as a WebException that carries the
            // response.
            using (ServerFactory.Create(e => Task.Run(() => { throw new InvalidOperationException(); }), properties))
            {
                var failed = Assert.Throws<WebException>(() => new WebClient().DownloadString("http://127.0.0.1:" + address["port"] + "/"));
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)failed.Response).StatusCode);
            }
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once,
            // so the port is known to be free only at the moment it is returned.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void HttpFrameworkThatCouldNotListenServesOnTheNextPortGiven()
        {
            // Holds a port so that the framework's first attempt to listen on it fails.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                using (var framework = new HttpFramework(e => Answer(e, "served"), 4, (uint)((IPEndPoint)taken.LocalEndpoint).Port, "127.0.0.1"))
                {
                    framework.Start();
                    // After Port is changed, requests fail with WebException until the framework
                    // serves on the new port, so the wait keeps retrying.
                    framework.Port = (uint)FreePort();
                    TestProgram.WaitFor(() =>
                    {
                        try { return new WebClient().DownloadString(framework.GetUri(new[] { "x" })) == "served"; }
                        catch (WebException) { return false; }
                    });
                }
            }
            finally
            {
                // Stopped in finally so the held port is released even if the wait times out.
                taken.Stop();
            }
        }
    }
}
