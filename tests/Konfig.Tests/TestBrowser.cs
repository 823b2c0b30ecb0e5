/*
 * A test client of a page's xapp session: the constructor posts an empty body to the page's xapp
 * address and takes the answer as the session id. Receive draws from a queue that it refills by
 * polling the session. Send posts form fields to the same session URI. All calls go through one
 * UTF-8 WebClient.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Konfig.Tests
{
    // Talks to a page as its browser script does: opens a session, long-polls its messages (the
    // tracker's analytics messages aside) and posts (name, value) messages.
    public sealed class TestBrowser : System.IDisposable
    {
        readonly WebClient iClient = new WebClient { Encoding = Encoding.UTF8 };
        readonly string iSession;
        readonly Queue<JToken> iPending = new Queue<JToken>();

        public TestBrowser(string aPageUri)
        {
            // For example, a page URI ".../page/" and an answer "7" give the session URI
            // ".../page/xapp/7".
            iSession = aPageUri + "xapp/" + iClient.UploadString(aPageUri + "xapp", "");
        }

        public List<JToken> Receive(int aCount)
        {
            var result = new List<JToken>();
            // The deadline is checked only at the top of each round, so a poll already waiting is
            // not cut short.
            var end = System.DateTime.UtcNow.AddSeconds(60);
            while (result.Count < aCount)
            {
                Xunit.Assert.True(System.DateTime.UtcNow < end, "no message from the page");
                // Messages left over from an earlier poll are handed out first, so a poll that
                // answers more than was asked for loses none.
                if (iPending.Count > 0)
                {
                    result.Add(iPending.Dequeue());
                    continue;
                }
                // Each poll answers a JSON array; an empty array just leads to another poll.
                foreach (var m in JArray.Parse(iClient.DownloadString(iSession)))
                {
                    if (!((string)m["name"]).StartsWith("Tracker"))
                        iPending.Enqueue(m);
                }
            }
            return result;
        }

        public void Send(string aName, string aValue)
        {
            // The session receives form fields named name and value.
            iClient.UploadValues(iSession, new NameValueCollection { { "name", aName }, { "value", aValue } });
        }

        public void Dispose()
        {
            iClient.Dispose();
        }
    }
}
