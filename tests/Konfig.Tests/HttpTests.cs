using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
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
            var address = new Dictionary<string, object> { { "host", "127.0.0.1" }, { "port", "0" } };
            var properties = new Dictionary<string, object>
            {
                { "host.Addresses", new List<IDictionary<string, object>> { address } },
                { "cyretro.MaxConnections", 4u }
            };
            Func<IDictionary<string, object>, Task> app = e =>
            {
                string body = new StreamReader((Stream)e["owin.RequestBody"]).ReadToEnd();
                return Answer(e, e["owin.RequestMethod"] + " " + e["owin.RequestPath"] + " " + body);
            };
            using (ServerFactory.Create(app, properties))
            {
                string uri = "http://127.0.0.1:" + address["port"] + "/echo";
                Assert.NotEqual("0", address["port"]);
                using (var client = new WebClient())
                    Assert.Equal("POST /echo data", client.UploadString(uri, "data"));
            }
        }
    }
}
