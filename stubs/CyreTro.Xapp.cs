/*
 * Stand-in for CyreTro.Xapp, the web-UI framework: a JSON DOM, sessions, pages and the page server
 * that serves each page's view folder on 127.0.0.1 through CyreTro.Http and carries (name, value)
 * messages both ways between the browser (the shared script /xapp.js) and the page's sessions,
 * a Viewer, and a Tracker (the tracking switch sent through an ITrackerSender).
 *
 * Wire protocol, for page "p": GET /p/... serves files of the page's view folder (/p/ gives
 * index.html); POST /p/xapp opens a session (answer: its id); GET /p/xapp/{id} long-polls the
 * session's outgoing messages (a JSON array of {"name","value"}); POST /p/xapp/{id} with the form
 * fields name and value delivers a message to the page. Other paths, and a page's paths that its
 * folder lacks, are looked up in SharedFolder, then handed to Resources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.Xapp
{
    public interface IJson
    {
        string Serialise();
    }

    public class JsonValueString : IJson
    {
        readonly string iValue;
        public JsonValueString(string aValue) { iValue = aValue; }
        public string Value => iValue;
        public string Serialise() => Quote(iValue);

        public static string Quote(string aValue)
        {
            if (aValue == null)
                return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in aValue)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }

    public class JsonValueBool : IJson
    {
        public JsonValueBool(bool aValue) { Value = aValue; }
        public bool Value { get; }
        public string Serialise() => Value ? "true" : "false";
    }

    public class JsonValueUint : IJson
    {
        public JsonValueUint(uint aValue) { Value = aValue; }
        public uint Value { get; }
        public string Serialise() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class JsonValueNull : IJson
    {
        public string Serialise() => "null";
    }

    // Members keep their order; adding a name again replaces its value.
    public class JsonObject : IJson, IEnumerable<KeyValuePair<string, IJson>>
    {
        readonly List<KeyValuePair<string, IJson>> iMembers = new List<KeyValuePair<string, IJson>>();

        public void Add(string aName, IJson aValue) { this[aName] = aValue; }

        public IJson this[string aName]
        {
            get { int i = IndexOf(aName); return i < 0 ? null : iMembers[i].Value; }
            set
            {
                int i = IndexOf(aName);
                var member = new KeyValuePair<string, IJson>(aName, value);
                if (i < 0) iMembers.Add(member); else iMembers[i] = member;
            }
        }

        int IndexOf(string aName) => iMembers.FindIndex(m => m.Key == aName);

        public string Serialise() =>
            "{" + string.Join(",", iMembers.Select(m => JsonValueString.Quote(m.Key) + ":" + (m.Value == null ? "null" : m.Value.Serialise()))) + "}";

        public IEnumerator<KeyValuePair<string, IJson>> GetEnumerator() => iMembers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class JsonArray<T> : IJson, IEnumerable<T> where T : IJson
    {
        readonly List<T> iItems = new List<T>();
        public void Add(T aItem) { iItems.Add(aItem); }
        public string Serialise() => "[" + string.Join(",", iItems.Select(i => i == null ? "null" : i.Serialise())) + "]";
        public IEnumerator<T> GetEnumerator() => iItems.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // One browser view of a page. Messages sent wait in a queue until the browser polls them.
    public class Session
    {
        readonly List<string> iQueue = new List<string>();
        TaskCompletionSource<bool> iWaiter;
        bool iClosed;

        public string Id { get; internal set; }
        public Page Page { get; internal set; }
        internal DateTime LastSeen = DateTime.UtcNow;

        public void Send(string aName, IJson aValue)
        {
            string message = "{\"name\":" + JsonValueString.Quote(aName) + ",\"value\":" + (aValue == null ? "null" : aValue.Serialise()) + "}";
            TaskCompletionSource<bool> waiter;
            lock (iQueue)
            {
                if (iClosed)
                    return;
                iQueue.Add(message);
                waiter = iWaiter;
                iWaiter = null;
            }
            waiter?.TrySetResult(true);
        }

        public void Send(string aName, bool aValue) { Send(aName, new JsonValueBool(aValue)); }
        public void Send(string aName, string aValue) { Send(aName, new JsonValueString(aValue)); }

        // Waits up to aMilliseconds for a message, then takes all queued ones as a JSON array.
        internal async Task<string> Take(int aMilliseconds)
        {
            Task wait = null;
            lock (iQueue)
            {
                LastSeen = DateTime.UtcNow;
                if (iQueue.Count == 0 && !iClosed)
                    wait = (iWaiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
            }
            if (wait != null)
                await Task.WhenAny(wait, Task.Delay(aMilliseconds)).ConfigureAwait(false);
            lock (iQueue)
            {
                LastSeen = DateTime.UtcNow;
                string messages = "[" + string.Join(",", iQueue) + "]";
                iQueue.Clear();
                return messages;
            }
        }

        internal void Close()
        {
            TaskCompletionSource<bool> waiter;
            lock (iQueue) { iClosed = true; waiter = iWaiter; iWaiter = null; }
            waiter?.TrySetResult(true);
        }
    }

    // A screen: a path under the server, a folder of HTML/JS for its view, and its open sessions.
    public class Page
    {
        readonly List<Session> iSessions = new List<Session>();

        public Page(string aPath, string aViewFolder)
        {
            Path = aPath.Trim('/');
            ViewFolder = aViewFolder;
        }

        public string Path { get; }
        public string ViewFolder { get; }
        public IList<Session> Sessions { get { lock (iSessions) return iSessions.ToList(); } }

        public virtual void OnActivated(Session aSession) { }
        public virtual void OnReceive(Session aSession, string aName, string aValue) { }

        public void Send(string aName, IJson aValue) { foreach (var s in Sessions) s.Send(aName, aValue); }
        public void Send(string aName, bool aValue) { Send(aName, new JsonValueBool(aValue)); }
        public void Send(string aName, string aValue) { Send(aName, new JsonValueString(aValue)); }

        internal void Attach(Session aSession) { lock (iSessions) iSessions.Add(aSession); OnActivated(aSession); }
        internal void Detach(Session aSession) { lock (iSessions) if (!iSessions.Remove(aSession)) return; aSession.Close(); }
    }

    // Serves pages on 127.0.0.1 through CyreTro.Http; sessions not polled for a minute are closed.
    public class PageServer : IDisposable
    {
        const int kPollMs = 20000;
        static readonly TimeSpan kExpiry = TimeSpan.FromSeconds(60);
        readonly Dictionary<string, Page> iPages = new Dictionary<string, Page>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Session> iSessions = new Dictionary<string, Session>();
        readonly IDisposable iServer;
        readonly Timer iTimer;

        public PageServer(uint aPort = 0)
        {
            var address = new Dictionary<string, object> { { "host", "127.0.0.1" }, { "scheme", "http" }, { "port", aPort.ToString() }, { "path", "" } };
            var properties = new Dictionary<string, object>
            {
                { "host.Addresses", new List<IDictionary<string, object>> { address } },
                { "cyretro.MaxConnections", 64u }
            };
            iServer = Http.Owin.ServerFactory.Create(Handle, properties);
            Port = uint.Parse((string)address["port"]);
            iTimer = new Timer(_ => Expire(), null, 10000, 10000);
        }

        public uint Port { get; }
        // Makes each new session; the program sets it to make its own Session type.
        public Func<Session> SessionFactory { get; set; } = () => new Session();
        // Folder for paths outside every page (shared images, scripts, styles); may be null.
        public string SharedFolder { get; set; }
        // Content that no folder holds: the path (below the page, if any) to a stream, or null.
        public Func<string, Stream> Resources { get; set; }
        public string Uri => "http://127.0.0.1:" + Port + "/";
        public string PageUri(Page aPage) => Uri + aPage.Path + "/";

        public void Add(Page aPage) { lock (iPages) iPages.Add(aPage.Path, aPage); }

        public void Dispose()
        {
            iTimer.Dispose();
            iServer.Dispose();
            List<Session> sessions;
            lock (iSessions) { sessions = iSessions.Values.ToList(); iSessions.Clear(); }
            foreach (var s in sessions) s.Page.Detach(s);
        }

        void Expire()
        {
            List<Session> expired;
            lock (iSessions)
            {
                expired = iSessions.Values.Where(s => DateTime.UtcNow - s.LastSeen > kExpiry).ToList();
                foreach (var s in expired) iSessions.Remove(s.Id);
            }
            foreach (var s in expired) s.Page.Detach(s);
        }

        async Task Handle(IDictionary<string, object> aEnv)
        {
            string method = (string)aEnv["owin.RequestMethod"];
            string[] parts = ((string)aEnv["owin.RequestPath"]).Split('/').Where(p => p.Length > 0).Select(System.Uri.UnescapeDataString).ToArray();
            Page page = null;
            if (parts.Length > 0)
                lock (iPages) iPages.TryGetValue(parts[0], out page);
            try
            {
                if (parts.Length == 1 && parts[0] == "xapp.js")
                    Respond(aEnv, 200, "application/javascript", Encoding.UTF8.GetBytes(kScript));
                else if (page != null && parts.Length >= 2 && parts[1] == "xapp")
                    await HandleSession(aEnv, method, page, parts);
                else if (page != null && parts.Length == 1 && !((string)aEnv["owin.RequestPath"]).EndsWith("/"))
                {
                    ((IDictionary<string, string[]>)aEnv["owin.ResponseHeaders"])["Location"] = new[] { "/" + page.Path + "/" };
                    Respond(aEnv, 301, "text/plain", new byte[0]);
                }
                else
                    ServeFile(aEnv, page, page == null ? parts : parts.Skip(1).DefaultIfEmpty("index.html").ToArray());
            }
            catch (Exception e)
            {
                Respond(aEnv, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
            }
        }

        async Task HandleSession(IDictionary<string, object> aEnv, string aMethod, Page aPage, string[] aParts)
        {
            if (aParts.Length == 2 && aMethod == "POST")
            {
                Session session = SessionFactory();
                session.Id = Guid.NewGuid().ToString("N");
                session.Page = aPage;
                lock (iSessions) iSessions.Add(session.Id, session);
                aPage.Attach(session);
                Respond(aEnv, 200, "text/plain", Encoding.UTF8.GetBytes(session.Id));
                return;
            }
            Session s = null;
            if (aParts.Length == 3)
                lock (iSessions) iSessions.TryGetValue(aParts[2], out s);
            if (s == null || s.Page != aPage)
                Respond(aEnv, 404, "text/plain", new byte[0]);
            else if (aMethod == "GET")
                Respond(aEnv, 200, "application/json", Encoding.UTF8.GetBytes(await s.Take(kPollMs)));
            else if (aMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader((Stream)aEnv["owin.RequestBody"], Encoding.UTF8))
                    body = reader.ReadToEnd();
                var form = body.Split('&').Select(f => f.Split(new[] { '=' }, 2))
                    .ToDictionary(f => Decode(f[0]), f => f.Length > 1 ? Decode(f[1]) : "");
                string name, value;
                form.TryGetValue("name", out name);
                form.TryGetValue("value", out value);
                s.LastSeen = DateTime.UtcNow;
                aPage.OnReceive(s, name, value);
                Respond(aEnv, 204, "text/plain", new byte[0]);
            }
            else
                Respond(aEnv, 405, "text/plain", new byte[0]);
        }

        static string Decode(string aValue) => System.Uri.UnescapeDataString(aValue.Replace('+', ' '));

        void ServeFile(IDictionary<string, object> aEnv, Page aPage, string[] aParts)
        {
            bool outside = aParts.Any(p => p == ".." || p.Contains('\\'));
            string path = outside ? null : new[] { aPage?.ViewFolder, SharedFolder }.Where(f => f != null)
                .Select(f => System.IO.Path.Combine(new[] { f }.Concat(aParts).ToArray())).FirstOrDefault(File.Exists);
            Stream resource = outside || path != null || Resources == null ? null : Resources(string.Join("/", aParts));
            string type;
            if (!kTypes.TryGetValue(System.IO.Path.GetExtension(aParts.LastOrDefault() ?? "").ToLowerInvariant(), out type))
                type = "application/octet-stream";
            if (path != null)
                Respond(aEnv, 200, type, File.ReadAllBytes(path));
            else if (resource != null)
                using (resource)
                using (var data = new MemoryStream())
                {
                    resource.CopyTo(data);
                    Respond(aEnv, 200, type, data.ToArray());
                }
            else
                Respond(aEnv, 404, "text/plain", new byte[0]);
        }

        static void Respond(IDictionary<string, object> aEnv, int aStatus, string aType, byte[] aBody)
        {
            aEnv["owin.ResponseStatusCode"] = aStatus;
            var headers = (IDictionary<string, string[]>)aEnv["owin.ResponseHeaders"];
            headers["Content-Type"] = new[] { aType };
            headers["Content-Length"] = new[] { aBody.Length.ToString(CultureInfo.InvariantCulture) };
            headers["Cache-Control"] = new[] { "no-cache" };
            ((Stream)aEnv["owin.ResponseBody"]).Write(aBody, 0, aBody.Length);
        }

        static readonly Dictionary<string, string> kTypes = new Dictionary<string, string>
        {
            { ".html", "text/html; charset=utf-8" }, { ".htm", "text/html; charset=utf-8" }, { ".js", "application/javascript" },
            { ".css", "text/css" }, { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" },
            { ".woff", "font/woff" }, { ".woff2", "font/woff2" }, { ".ttf", "font/ttf" }, { ".txt", "text/plain; charset=utf-8" }
        };

        // The browser side: a view includes <script src="/xapp.js"></script>, then calls
        // xapp.on(name, function (value) {...}) to hear its session and xapp.send(name, value) to talk to it.
        const string kScript = @"var xapp = (function () {
  var base = '/' + location.pathname.split('/')[1] + '/xapp', handlers = {}, chain;
  function open() {
    chain = fetch(base, { method: 'POST' }).then(function (r) { if (!r.ok) throw r.status; return r.text(); });
    chain.then(poll, function () { setTimeout(open, 1000); });
  }
  function poll(id) {
    fetch(base + '/' + id).then(function (r) { if (!r.ok) throw r.status; return r.json(); }).then(function (ms) {
      ms.forEach(function (m) { (handlers[m.name] || []).forEach(function (f) { f(m.value); }); });
      poll(id);
    }, function () { setTimeout(open, 1000); });
  }
  function send(name, value) {
    if (typeof value !== 'string') value = JSON.stringify(value);
    chain = chain.then(function (id) {
      var done = function () { return id; };
      return fetch(base + '/' + id, { method: 'POST', body: new URLSearchParams({ name: name, value: value }) }).then(done, done);
    });
  }
  function on(name, f) { (handlers[name] = handlers[name] || []).push(f); }
  open();
  return { on: on, send: send };
})();
";
    }

    // Shows a page address; the base opens it in the system's browser, a subclass in its own control.
    public class Viewer
    {
        public Viewer(string aUri) { Uri = aUri; }
        public string Uri { get; }
        public void Navigate() { Navigate(Uri); }
        protected virtual void Navigate(string aUri)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(aUri) { UseShellExecute = true });
        }
    }

    public interface ITrackerSender
    {
        void Send(string aName, JsonObject aValue);
    }

    // Analytics: turning tracking on or off goes out through the sender as "TrackerTracking"
    // ({account, tracking}).
    public class Tracker
    {
        readonly ITrackerSender iSender;

        public Tracker(string aAccount, ITrackerSender aSender)
        {
            Account = aAccount;
            iSender = aSender;
        }

        public string Account { get; }

        public void SetTracking(bool aEnabled)
        {
            iSender.Send("TrackerTracking", new JsonObject { { "account", new JsonValueString(Account) }, { "tracking", new JsonValueBool(aEnabled) } });
        }
    }
}
