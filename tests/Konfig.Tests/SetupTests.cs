/*
 * Drives the lounge player's setup page against a local HTTP server that serves feed entries, a
 * compiler assembly, placeholder design documents and an asset package with one product image.
 * Each Rig writes the player description into a temporary devices folder, sets the feeds in
 * preferences and selects the player on the main page. It then opens two setup page sessions: a
 * pump task keeps the latest hub and device messages, and the other session sends commands. Tests
 * wait on that state and on the simulated player's action log for channel changes, reconfiguration
 * and the speaker test, with and without a playlist service.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Net.Device;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Konfig.Tests
{
    // The Exakt setup page of the stand-in lounge player (two Exakt speakers) on a feed served here.
    public class SetupTests
    {
        const string kLounge = "4c494e4e-0026-0f21-0001-000000000001";

        // The program with the lounge player selected, its speakers configured with the served
        // room configuration; one browser session follows the setup page, another sends to it.
        sealed class Rig : IDisposable
        {
            public readonly TestProgram Program;
            public readonly string Page;
            public readonly byte[] Image;
            /// <summary>
            /// Latest message for each device, keyed by its Id; DeviceRemoved drops the entry, so
            /// Count tracks the speakers currently shown.
            /// </summary>
            public readonly ConcurrentDictionary<string, JToken> Devices = new ConcurrentDictionary<string, JToken>();
            public JToken Hub;
            readonly HttpFramework iServer;
            readonly TestBrowser iView;
            readonly TestBrowser iSender;
            readonly Task iPump;
            readonly ConcurrentDictionary<string, byte[]> iFiles = new ConcurrentDictionary<string, byte[]>();

            // aPlayer, where given, changes the player's description.
            public Rig(Func<string, string> aPlayer = null)
            {
                // Artifact uses each id as its Uri too, so the files below are served under the
                // bare ids bs, cp, sd and ps; the design entry carries nomeasurements set to true.
                iFiles["exakt.json"] = Encoding.UTF8.GetBytes("[" + string.Join(",", new[] {
                    Artifact("bs", "bitstream", "\"exaktlink\":\"3\",\"exaktengine\":\"2\",\"pcas\":\"2101\",\"channels\":\"1\""),
                    Artifact("cp", "compiler", "\"exaktengine\":\"2\",\"speakerdesignxml\":\"2\",\"speakerphysicalmetricsxml\":\"1\",\"measurementxml\":\"1\""),
                    Artifact("sd", "speakerdesign", "\"nomeasurements\":\"true\",\"speakerdesignxml\":\"2\",\"pcas\":\"2101\",\"channels\":\"1\",\"speakertype\":\"bookshelf\",\"streamid\":\"s\",\"speakermanufacturer\":\"peldevio\""),
                    Artifact("ps", "physicalspeakerdesign", "\"speakerphysicalmetricsxml\":\"1\",\"speakertype\":\"bookshelf\",\"speakermanufacturer\":\"peldevio\"") }) + "]");
                iFiles["bs"] = Encoding.UTF8.GetBytes("bitstream");
                // A real assembly containing the engine's Compiler type, read from disk, so
                // loading the downloaded compiler can succeed.
                iFiles["cp"] = File.ReadAllBytes(typeof(Peldevio.ossExaktEngine.Compiler).Assembly.Location);
                // The design and metrics documents are bare root elements only.
                iFiles["sd"] = Encoding.UTF8.GetBytes("<SpeakerDesign/>");
                iFiles["ps"] = Encoding.UTF8.GetBytes("<SpeakerMetrics/>");
                // The asset package, its product image named as the page gives it.
                Image = Encoding.UTF8.GetBytes("bookshelf image");
                // The product's imageUri is the path of the image entry in the same package, whose
                // bytes match Image, so the page's image link can be compared with it.
                iFiles["assets.zip"] = TestProgram.Zip("Assets/AssetsV3.json", "{\"productVariantInfo\":[{\"id\":[\"2101\",\"2102\"],\"name\":\"Bookshelf One\",\"imageUri\":\"Assets/images/bookshelf.png\"}],"
                    + "\"connectionInfo\":[],\"speakerVariantInfo\":[],\"systemVariantInfo\":[],\"manufacturerInfo\":[],\"physicalSpeakerDesignInfo\":[],\"surfaceConstructionInfo\":[],\"surfaceFeatureInfo\":[]}",
                    "Assets/images/bookshelf.png", "bookshelf image");
                // The server must exist before assets.json is added, because that entry holds the
                // server's URI for the package. Files are looked up per request, so a file added
                // later is still served.
                iServer = TestProgram.Serve(new HttpFramework(e => TestProgram.Answer(e, iFiles), 8, 0, "127.0.0.1"));
                iFiles["assets.json"] = Encoding.UTF8.GetBytes("[{\"name\":\"a\",\"md5\":\"" + TestProgram.Md5(iFiles["assets.zip"]) + "\",\"type\":\"konfig\",\"uri\":\"" + iServer.GetUri(new[] { "assets.zip" }) + "\"}]");
                string devices = TestProgram.TempFolder("konfig-devices");
                string player = File.ReadAllText(Path.Combine(SimulatedDevice.Folder, "player-lounge.xml"))
                    .Replace("<BuildArtifact><Id>bookshelf-one-100</Id></BuildArtifact>", string.Concat(new[] { "bs", "cp", "sd", "ps" }.Select(id => "<BuildArtifact><Id>" + id + "</Id></BuildArtifact>")));
                // aPlayer sees the description after the artifact ids are swapped in, so its edit
                // applies to the final text.
                File.WriteAllText(Path.Combine(devices, "player-lounge.xml"), aPlayer == null ? player : aPlayer(player));
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", devices);
                Program = new TestProgram();
                Program.Model.Preferences.ExaktFeed = iServer.GetUri(new[] { "exakt.json" });
                Program.Model.Preferences.AssetFeed = iServer.GetUri(new[] { "assets.json" });
                // A short-lived main page session selects the player before the setup page
                // sessions open.
                using (var main = new TestBrowser(Program.Model.PageServer.PageUri(Program.Model.MainPage)))
                {
                    main.Send("Select", kLounge);
                }
                Page = Program.Model.PageServer.PageUri(Program.Model.SetupPage);
                iView = new TestBrowser(Page);
                iSender = new TestBrowser(Page);
                iPump = Task.Run(() =>
                {
                    try
                    {
                        // Reads in arrival order until End: HubChanged replaces Hub, DeviceRemoved
                        // deletes by the value's Id, and any other message is stored as that
                        // device's latest state, so every other message must carry an Id.
                        // Exceptions end the task quietly.
                        for (JToken m = iView.Receive(1)[0]; (string)m["name"] != "End"; m = iView.Receive(1)[0])
                        {
                            if ((string)m["name"] == "HubChanged") Hub = m["value"];
                            else if ((string)m["name"] == "DeviceRemoved") Devices.TryRemove((string)m["value"]["Id"], out _);
                            else Devices[(string)m["value"]["Id"]] = m["value"];
                        }
                    }
                    catch (Exception) { }
                });
            }

            // Waits for both speakers, configured, named from the asset package, and the hub ready.
            public void Ready()
            {
                // Configuration must be an object, not null, and the name comes from the asset
                // package's product name, so this waits for both the feeds and the assets to be
                // applied.
                TestProgram.WaitFor(() => Devices.Count == 2 && Devices.Values.All(d => d["Configuration"].Type == JTokenType.Object && (string)d["Name"] == "Bookshelf One")
                    && Hub is JObject && !(bool)Hub["showPleaseWait"]);
            }

            static string Artifact(string aId, string aType, string aAttributes)
            {
                return "{\"Id\":\"" + aId + "\",\"Date\":\"1 Mar 2026 10:00:00\",\"Name\":\"" + aId + "\",\"Description\":\"d\",\"Type\":\"" + aType + "\",\"Author\":\"a\",\"Version\":\"1.0\","
                    + "\"Quality\":\"stable\",\"Uri\":\"" + aId + "\",\"Notes\":[\"n\"],\"Attributes\":{\"minkonfigversion\":\"1.0\"," + aAttributes + "}}";
            }

            public void Send(string aName, object aValue)
            {
                // Any object, anonymous ones included, is serialised to JSON text, so commands
                // pass their fields as properties.
                iSender.Send(aName, JToken.FromObject(aValue).ToString());
            }

            public string[] Log { get { return SimulatedDevice.Find(kLounge).Log; } }

            public void Dispose()
            {
                // Ends the view's long poll, which would hold the page server's end.
                Program.Model.SetupPage.Send("End", "");
                // The pump must leave its loop on End before the sessions and the program are
                // disposed.
                iPump.Wait();
                iSender.Dispose();
                Program.Dispose();
                iView.Dispose();
                iServer.Dispose();
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", null);
            }
        }

        [Fact]
        public void SetupPageListsBothSpeakersWithTheirConfigurationsAndSetsAChannel()
        {
            using (var rig = new Rig())
            {
                rig.Ready();
                // Both speakers appear under their device ids, and the first one's configuration
                // comes from the feed's speaker design entry sd, which is its single, current
                // configuration.
                Assert.Equal(new[] { "exakt/2000101", "exakt/2000102" }, rig.Devices.Keys.OrderBy(k => k));
                JToken first = rig.Devices["exakt/2000101"];
                Assert.Equal("bookshelf", (string)first["Configuration"]["SpeakerType"]);
                Assert.Equal(1, (int)first["Configuration"]["Channels"]);
                Assert.Equal("sd", (string)first["Configuration"]["Design"]);
                Assert.True((bool)first["Configurations"].Single()["Current"]);
                Assert.Equal("FrontLeft", (string)first["Speakers"].Single()["Channel"]);
                Assert.Equal("FrontRight", (string)rig.Devices["exakt/2000102"]["Speakers"].Single()["Channel"]);

                // The page's images: the product's from the asset package, and the program's own.
                using (var client = new WebClient())
                {
                    // ImageUri is relative to the page address and serves the package's image
                    // bytes unchanged.
                    Assert.Equal(rig.Image, client.DownloadData(rig.Page + (string)first["ImageUri"]));
                    // 0x89 is the first byte of the PNG signature, so each built-in image is
                    // served as a PNG.
                    foreach (string image in new[] { "NotFound", "SpeakerUnknown" })
                        Assert.Equal(0x89, client.DownloadData(rig.Page + "images/" + image + ".png")[0]);
                }

                rig.Send("DeviceMessage", new { name = "Channel", deviceId = "exakt/2000101", speaker = 0, channel = "FrontRight" });
                // Pending must also clear, so the wait covers the end of the change and not only
                // the new channel shown.
                TestProgram.WaitFor(() => (string)rig.Devices["exakt/2000101"]["Speakers"][0]["Channel"] == "FrontRight" && !(bool)rig.Devices["exakt/2000101"]["Pending"]);
                // The player records the new channel in its short form, FR for FrontRight.
                Assert.Contains("Configuration.SetParameter Channels/exakt/2000101 FR", rig.Log);

                // Configured again: reprogrammed, and no progress text left once it is done.
                rig.Send("DeviceMessage", new { name = "Configuration", deviceId = "exakt/2000102", configuration = 0 });
                // Index 0 is the single configuration listed, and reprogramming shows up as an eq
                // persist call for that device in the player's log.
                TestProgram.WaitFor(() => rig.Log.Any(l => l.StartsWith("Exakt.Set eq persist exakt/2000102")) && !(bool)rig.Devices["exakt/2000102"]["Pending"]);
                Assert.Equal("", (string)rig.Devices["exakt/2000102"]["Message"]);
            }
        }

        [Fact]
        public void SpeakerTestPlaysTheSampleTrackUnmutedAndStops()
        {
            using (var rig = new Rig())
            {
                rig.Ready();
                // The program's HTTP server listens (on a thread-pool task) before the test starts.
                string sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleAudio/AudioTrack.flac");
                // A WebException means the server is not listening yet, so the download is retried
                // until it returns bytes.
                TestProgram.WaitFor(() =>
                {
                    try { return new WebClient().DownloadData(rig.Program.Model.HttpServer.GetUri(sample)).Length > 0; }
                    catch (WebException) { return false; }
                });

                rig.Send("StartSpeakerTest", new { deviceId = "exakt/2000102", inputChannel = 0 });
                // The hub must name the device under test and still allow speaker tests before the
                // log is checked.
                TestProgram.WaitFor(() => (string)rig.Hub["speakerTestDeviceId"] == "exakt/2000102" && (bool)rig.Hub["speakerTestAllowed"]);
                TestProgram.WaitFor(() => rig.Log.Any(l => l.StartsWith("Playlist.Play")));
                string[] log = rig.Log;
                // During the test the other speaker is switched OFF and the player unmuted. The
                // sample is inserted once with its URI and byte count, and Play is the last
                // action.
                Assert.Contains("Configuration.SetParameter Channels/exakt/2000101 OFF", log);
                Assert.Equal("Volume.SetMute False", log.Last(l => l.StartsWith("Volume.SetMute")));
                Assert.Equal("Playlist.Insert 1 " + rig.Program.Model.HttpServer.GetUri(sample) + " bytes=" + new FileInfo(sample).Length, log.Single(l => l.StartsWith("Playlist.Insert")));
                Assert.Equal("Playlist.Play 1", log.Last());

                // The track's metadata names it (TagLib reads the sample's tags).
                var device = SimulatedDevice.Find(kLounge);
                // Reads the simulated player's private iTracks list by reflection to get the first
                // inserted track's Metadata field.
                object track = ((IList)typeof(SimulatedDevice).GetField("iTracks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(device))[0];
                Assert.Contains("Speaker Test", (string)track.GetType().GetField("Metadata").GetValue(track));

                rig.Send("StopSpeakerTest", "");
                // Stopping clears the device under test, stops playback and returns the other
                // speaker to FL as its last channel setting.
                TestProgram.WaitFor(() => (string)rig.Hub["speakerTestDeviceId"] == "" && (bool)rig.Hub["speakerTestAllowed"]);
                Assert.Contains("Playlist.Stop", rig.Log);
                Assert.Equal("Configuration.SetParameter Channels/exakt/2000101 FL", rig.Log.Last(l => l.StartsWith("Configuration.SetParameter Channels/exakt/2000101")));
            }
        }

        [Fact]
        public void SpeakerTestThatCannotPlayLeavesTheSpeakersOnTheirChannelsAndFollowed()
        {
            // A player without its Playlist service cannot play the sample track.
            using (var rig = new Rig(xml => System.Text.RegularExpressions.Regex.Replace(xml, "<service><serviceType>urn:av-cyretro-org:service:Playlist:1</serviceType>.*?</service>", "")))
            {
                // The non-greedy pattern above removes only the Playlist service element, up to
                // its own closing service tag, and leaves the rest of the description as it was.
                rig.Ready();
                rig.Send("StartSpeakerTest", new { deviceId = "exakt/2000102", inputChannel = 0 });
                // The other speaker is switched OFF and then put back to FL, so a test that cannot
                // play still restores the channels.
                TestProgram.WaitFor(() => rig.Log.Contains("Configuration.SetParameter Channels/exakt/2000101 OFF")
                    && rig.Log.Last(l => l.StartsWith("Configuration.SetParameter Channels/exakt/2000101")) == "Configuration.SetParameter Channels/exakt/2000101 FL");

                // The hub follows its speakers again.
                rig.Send("DeviceMessage", new { name = "Channel", deviceId = "exakt/2000101", speaker = 0, channel = "FrontRight" });
                TestProgram.WaitFor(() => (string)rig.Devices["exakt/2000101"]["Speakers"][0]["Channel"] == "FrontRight");
            }
        }
    }
}
