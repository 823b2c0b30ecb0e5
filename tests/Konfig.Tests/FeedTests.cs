/*
 * Tests the program's feed handling against a small local HTTP server. The cases are a master feed
 * that fills the other feed addresses into preferences and is reused from storage once offline, an
 * asset feed whose zip is checked against its listed MD5, a firmware cache shared by two handles,
 * and the network connectivity check. The nested Server answers from an in-memory table of files,
 * counts requests per name and can redirect chosen names. Tests fill it before any request arrives
 * and read the counts afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Os.App;
using Peldevio.Konfig;
using Peldevio.ossExaktCompatibility;
using Xunit;
using static Konfig.Tests.TestProgram;

namespace Konfig.Tests
{
    // Feeds, download caches, firmware downloads and the connectivity check against a local server.
    public class FeedTests
    {
        // Serves Files by name; a missing name answers 404, a name in Redirects answers 302.
        class Server : IDisposable
        {
            /// <summary>
            /// Keyed by the request path without its leading slash, so a name such as a/assets.json
            /// is served at that path under the server's root.
            /// </summary>
            public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
            /// <summary>
            /// Counts every request per name, including those answered with 404 or a redirect.
            /// </summary>
            public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
            /// <summary>
            /// A plain HashSet, filled before any request is made and only read by the handler
            /// afterwards.
            /// </summary>
            public readonly HashSet<string> Redirects = new HashSet<string>();
            readonly HttpFramework iFramework;

            public Server()
            {
                iFramework = Serve(new HttpFramework(Handle, 8, 0, "127.0.0.1"));
            }

            public string Uri(string aName) { return iFramework.GetUri(new[] { aName }); }
            public void Dispose() { iFramework.Dispose(); }

            Task Handle(IDictionary<string, object> e)
            {
                // The leading slash is trimmed so request paths match the keys used in Files, Hits
                // and Redirects.
                string name = ((string)e["owin.RequestPath"]).TrimStart('/');
                Hits.AddOrUpdate(name, 1, (k, v) => v + 1);
                byte[] body;
                var headers = (IDictionary<string, string[]>)e["owin.ResponseHeaders"];
                // A redirect takes precedence over a file of the same name; the Location points to
                // a login address on another port, which the connectivity test expects to read as
                // authentication required.
                if (Redirects.Contains(name))
                {
                    e["owin.ResponseStatusCode"] = 302;
                    headers["Location"] = new[] { "http://127.0.0.1:1/login" };
                    body = new byte[0];
                }
                else if (!Files.TryGetValue(name, out body))
                {
                    // A name not found in Files gets 404 with an empty body. When neither branch
                    // runs, the status is left unset, which OWIN treats as 200.
                    e["owin.ResponseStatusCode"] = 404;
                    body = new byte[0];
                }
                // Content-Length is set on every answer, including the empty ones.
                headers["Content-Length"] = new[] { body.Length.ToString() };
                ((Stream)e["owin.ResponseBody"]).Write(body, 0, body.Length);
                return Task.FromResult(0);
            }
        }


        [Fact]
        public void MasterFeedPutsFeedAddressesIntoPreferencesAndWorksOffline()
        {
            string folder = TempFolder("konfig-feed");
            AppFolder.LocalApplicationStorage = folder;
            var preferences = new Preferences(new evtaFen.Settings(new ohLog.Log(new ohLog.AppenderHandler()), "", "p.json"));
            var storage = new CacheStorageFile(Path.Combine(folder, "feeds"));
            string master;
            using (var server = new Server())
            {
                // The master feed gives some addresses relative to its own location, one of them
                // in a subfolder, and one absolute address. The assertions below expect the
                // relative ones resolved against the master's address and the absolute one kept as
                // written.
                server.Files["master.json"] = Utf8("{\"version\":\"1\",\"exakt\":\"exakt.json\",\"assets\":\"a/assets.json\",\"device\":\"http://127.0.0.1:9/device.json\",\"application\":\"app.json\"}");
                master = server.Uri("master.json");
                preferences.MasterFeed = master;
                using (var manager = new FeedManager(0, preferences, storage))
                {
                    manager.Start();
                    // A non-empty AppFeed is taken as the sign that the master feed has been read
                    // and applied.
                    WaitFor(() => preferences.AppFeed != "");
                    Assert.Equal(server.Uri("exakt.json"), preferences.ExaktFeed);
                    Assert.Equal(server.Uri("a/assets.json"), preferences.AssetFeed);
                    Assert.Equal("http://127.0.0.1:9/device.json", preferences.DeviceFeed);

                    // A master address that answers 404 clears the master address itself and the
                    // feed addresses it gave.
                    preferences.MasterFeed = server.Uri("missing.json");
                    WaitFor(() => preferences.MasterFeed == "");
                    Assert.Equal("", preferences.ExaktFeed);
                }
            }

            // the server is gone: the stored copy gives the same addresses
            preferences.MasterFeed = master;
            // Reuses the same storage, so with the server gone the stored copy under feeds
            // supplies the addresses; only the end of the address is checked.
            using (var manager = new FeedManager(0, preferences, storage))
            {
                manager.Start();
                WaitFor(() => preferences.AppFeed != "");
                Assert.EndsWith("/exakt.json", preferences.ExaktFeed);
            }
        }

        [Fact]
        public void AssetZipFetchedWithItsMd5FindsProductAndWrongMd5IsRefused()
        {
            // Zip takes entry names paired with their contents. The asset JSON lists one product
            // variant for product 100, with an image inside the same zip.
            byte[] zip = Zip("Assets/AssetsV3.json",
                "{\"productVariantInfo\":[{\"id\":[\"100\"],\"name\":\"Player\",\"imageUri\":\"Assets/p.png\"}],\"connectionInfo\":[],\"speakerVariantInfo\":[],"
                + "\"systemVariantInfo\":[],\"manufacturerInfo\":[],\"physicalSpeakerDesignInfo\":[],\"surfaceConstructionInfo\":[],\"surfaceFeatureInfo\":[]}",
                "Assets/p.png", "png");
            using (var server = new Server())
            {
                server.Files["assets.zip"] = zip;
                // Each call uses a fresh folder and a manifest named after the MD5 it lists, so
                // the two feeds below share no cache and request different addresses. It waits
                // until the feed has either loaded its assets or recorded an error.
                Func<string, AssetManagerFeed> feed = aMd5 =>
                {
                    string folder = TempFolder("konfig-feed");
                    server.Files[aMd5 + ".json"] = Utf8("[{\"name\":\"a\",\"md5\":\"" + aMd5 + "\",\"type\":\"konfig\",\"uri\":\"" + server.Uri("assets.zip") + "\"}]");
                    var result = new AssetManagerFeed(0, new Cache(new CacheStorageFile(Path.Combine(folder, "c"))), new CacheStorageFile(Path.Combine(folder, "f")), folder);
                    result.SetUri(server.Uri(aMd5 + ".json"));
                    WaitFor(() => result.AssetManager != null || result.UpdateStatus.Exception != null);
                    return result;
                };

                // The manifest lists the zip's real MD5, so the product and its image are found;
                // resources are addressed under assetmanager/konfig/, where konfig is the same
                // word as the manifest's type.
                using (var good = feed(Md5(zip)))
                {
                    Assert.Equal("Player", good.AssetManager.GetProductVariant(new Pcas("100")).Name);
                    Assert.Equal("png", new StreamReader(good.AssetManager.GetResource("assetmanager/konfig/Assets/p.png")).ReadToEnd());
                }
                // The MD5 of other content does not match the zip, so no asset manager is made.
                using (var bad = feed(Md5(Utf8("other"))))
                {
                    Assert.Null(bad.AssetManager);
                }
            }
        }

        [Fact]
        public void FirmwareZipDownloadedOnceAndUnzippedForTwoHandles()
        {
            using (var server = new Server())
            using (var cache = new FirmwareCache(TempFolder("konfig-feed")))
            {
                server.Files["fw.zip"] = Zip("fw/image.bin", "image");
                var uri = new Uri(server.Uri("fw.zip"));
                // Both handles ask for the same address before either download has run.
                var first = cache.Firmware(uri);
                var second = cache.Firmware(uri);
                var progress = new ConcurrentBag<uint>();
                // Both handles wait at the same time on separate tasks, each reporting its
                // progress into one shared bag.
                Task.WaitAll(new[] { first, second }.Select(f => Task.Run(() => f.WaitForDownloadAndUnzip(p => progress.Add(p)))).ToArray());
                // A single request for the two handles shows that the download is shared rather
                // than repeated.
                Assert.Equal(1, server.Hits["fw.zip"]);
                Assert.Equal(first.UnzipPath, second.UnzipPath);
                Assert.Equal("image", File.ReadAllText(Path.Combine(second.UnzipPath, "fw", "image.bin")));
                // Each handle reports 100 once, so exactly two of the collected values are 100.
                Assert.Equal(2, progress.Count(p => p == 100));
                // Disposing one handle leaves the downloaded file in place while the other handle
                // is still open.
                first.Dispose();
                Assert.True(File.Exists(second.Filename));
            }
        }

        [Fact]
        public void NcsiGivesOnlineOfflineAndAuthenticationRequired()
        {
            // The check made on construction gives the status. Offline is also the status before
            // any check, so it is reached from Online by a Refresh once the file is gone; the
            // Refresh starts only after the first check has ended, as two checks in flight abort
            // one another's request, which Mono's web request can hang on.
            using (var program = new TestProgram())
            using (var server = new Server())
            {
                // ncsi.txt answers with the expected text, while portal.txt answers only with a
                // redirect.
                server.Files["ncsi.txt"] = Utf8("Connectivity NCSI");
                server.Redirects.Add("portal.txt");
                using (var online = new Ncsi(server.Uri("ncsi.txt"), program.Model))
                using (var portal = new Ncsi(server.Uri("portal.txt"), program.Model))
                using (var done = new ManualResetEventSlim())
                {
                    WaitFor(() => online.Status == ENetworkConnectivityStatus.Online);
                    WaitFor(() => portal.Status == ENetworkConnectivityStatus.AuthenticationRequired);
                    // Clearing the table makes ncsi.txt answer 404 from here on.
                    server.Files.Clear();
                    // done.Set is the callback run when the refresh ends, and the wait allows it
                    // up to 20 seconds.
                    online.Refresh(done.Set);
                    Assert.True(done.Wait(20000));
                    Assert.Equal(ENetworkConnectivityStatus.Offline, online.Status);
                }
            }
        }
    }
}
