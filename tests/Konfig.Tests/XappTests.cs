using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using CyreTro.Xapp;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Konfig.Tests
{
    public class XappTests
    {
        class MySession : Session { }

        class EchoPage : Page
        {
            public EchoPage(string aViewFolder) : base("echo", aViewFolder) { }
            public override void OnActivated(Session aSession) { aSession.Send("Hello", aSession is MySession); }
            public override void OnReceive(Session aSession, string aName, string aValue)
            {
                aSession.Send("Echo", new JsonObject { { "name", new JsonValueString(aName) }, { "value", new JsonValueString(aValue) } });
            }
        }

        [Fact]
        public void PageAnswersBrowserMessageThroughItsSession()
        {
            string view = Path.Combine(Path.GetTempPath(), "konfig-xapp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(view);
            File.WriteAllText(Path.Combine(view, "index.html"), "<script src=\"/xapp.js\"></script>");
            using (var server = new PageServer { SessionFactory = () => new MySession() })
            using (var client = new WebClient())
            {
                server.Add(new EchoPage(view));
                string page = server.PageUri(new Page("echo", view));
                Assert.Contains("xapp.js", client.DownloadString(page));
                Assert.Contains("function send", client.DownloadString(server.Uri + "xapp.js"));
                string id = client.UploadString(page + "xapp", "");
                Assert.Equal("[{\"name\":\"Hello\",\"value\":true}]", client.DownloadString(page + "xapp/" + id));
                client.UploadValues(page + "xapp/" + id, new NameValueCollection { { "name", "Ping" }, { "value", "a \"b\" & ü" } });
                client.Encoding = Encoding.UTF8;
                var reply = JArray.Parse(client.DownloadString(page + "xapp/" + id));
                Assert.Equal("Echo", (string)reply[0]["name"]);
                Assert.Equal("Ping", (string)reply[0]["value"]["name"]);
                Assert.Equal("a \"b\" & ü", (string)reply[0]["value"]["value"]);
            }
        }

        [Fact]
        public void JsonTreeSerialisesToValidJson()
        {
            var items = new JsonArray<JsonObject> { new JsonObject { { "n", new JsonValueUint(7) } }, new JsonObject() };
            var json = new JsonObject
            {
                { "text", new JsonValueString("quote \" slash \\ line\n tab\t ctl\u0001 é") },
                { "flag", new JsonValueBool(false) },
                { "none", new JsonValueNull() },
                { "missing", new JsonValueString(null) },
                { "x", new Peldevio.Konfig.JsonValueDouble(-1.5) },
                { "items", items }
            };
            var parsed = JObject.Parse(json.Serialise());
            Assert.Equal("quote \" slash \\ line\n tab\t ctl\u0001 é", (string)parsed["text"]);
            Assert.False((bool)parsed["flag"]);
            Assert.Equal(JTokenType.Null, parsed["none"].Type);
            Assert.Equal(JTokenType.Null, parsed["missing"].Type);
            Assert.Equal(-1.5, (double)parsed["x"]);
            Assert.Equal(7, (int)parsed["items"][0]["n"]);
            Assert.Empty((JObject)parsed["items"][1]);
        }
    }
}
