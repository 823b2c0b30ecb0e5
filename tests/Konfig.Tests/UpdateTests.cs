/*
 * Drives whole software updates through the update page. Each test builds a Rig and serves feeds,
 * firmware zips, Exakt artifacts and measurements from a local HttpFramework that answers from
 * Rig.Files. It then sends page messages and waits on the updater states the page reports. The
 * simulated players come from device XML copied out of SimulatedDevice.Folder, edited and made
 * visible through KONFIG_DEVICES, and the Rig restores that environment on Dispose. Assertions
 * check the statuses, the simulated device's command log, the speakers' crossover XML and the
 * sequence of the updating flag kept in Rig.Flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using CyreTro.Http;
using CyreTro.Net.Device;
using Newtonsoft.Json.Linq;
using Peldevio.Konfig;
using Xunit;
using static Konfig.Tests.TestProgram;

namespace Konfig.Tests
{
    // Software updates of the stand-in lounge player and its Exakt speakers through the update page,
    // on feeds, firmware, compiler and measurements served here.
    public class UpdateTests
    {
        /// <summary>
        /// kLounge and kFallback are the UDNs used to select each player; kMac and kFallbackMac are
        /// used as those players' updater ids on the page.
        /// </summary>
        const string kLounge = "4c494e4e-0026-0f21-0001-000000000001";
        const string kMac = "00:26:0f:21:00:01";
        const string kFallback = "4c494e4e-0026-0f21-0002-000000000002";
        const string kFallbackMac = "00:26:0f:21:00:02";

        // The program with the lounge player (its speakers storing aArtifacts) selected and the
        // fallback player, and a session of the update page.
        sealed class Rig : IDisposable
        {
            /// <summary>
            /// Keyed by request path without its leading slash. It is a concurrent dictionary
            /// because the server reads it on its own threads while tests add entries.
            /// </summary>
            public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
            /// <summary>
            /// Filled only by Updater, with every state of a matching updater, including the states
            /// that did not meet the condition.
            /// </summary>
            public readonly List<JToken> Seen = new List<JToken>();
            // Requests for these files wait until their event is set.
            public readonly ConcurrentDictionary<string, System.Threading.WaitHandle> Holds = new ConcurrentDictionary<string, System.Threading.WaitHandle>();
            // Each change of the program's updating flag.
            public readonly List<bool> Flags = new List<bool>();
            public readonly TestProgram Program;
            public readonly TestBrowser Browser;
            readonly HttpFramework iServer;
            /// <summary>
            /// Holds the previous KONFIG_MEASUREMENTS_URI so that Dispose can put it back.
            /// </summary>
            readonly string iMeasurements;

            public Rig(params string[] aArtifacts)
            {
                // Serve returns only once the framework answers a request, so the URIs built from
                // it can be fetched at once.
                iServer = TestProgram.Serve(new HttpFramework(Serve, 8, 0, "127.0.0.1"));
                string devices = TestProgram.TempFolder("konfig-devices");
                // The lounge player's single bookshelf-one-100 artifact is replaced by aArtifacts;
                // for example Rig("bs1", "cp", "sd", "ps") gives four BuildArtifact elements.
                File.WriteAllText(Path.Combine(devices, "player-lounge.xml"), File.ReadAllText(Path.Combine(SimulatedDevice.Folder, "player-lounge.xml"))
                    .Replace("<BuildArtifact><Id>bookshelf-one-100</Id></BuildArtifact>", string.Concat(aArtifacts.Select(id => "<BuildArtifact><Id>" + id + "</Id></BuildArtifact>"))));
                // Raising rebootMs from 1000 to 3000 makes the fallback player restart more
                // slowly; the two-player test relies on that.
                File.WriteAllText(Path.Combine(devices, "player-fallback.xml"), File.ReadAllText(Path.Combine(SimulatedDevice.Folder, "player-fallback.xml")).Replace("rebootMs=\"1000\"", "rebootMs=\"3000\""));
                // Both variables are set before the program is built below.
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", devices);
                iMeasurements = Environment.GetEnvironmentVariable("KONFIG_MEASUREMENTS_URI");
                // Three placeholders follow the m/ prefix, matching the measurement file that
                // ServeExakt stores under m/ with three more path parts.
                Environment.SetEnvironmentVariable("KONFIG_MEASUREMENTS_URI", Uri("m") + "/{0}/{1}/{2}");
                Program = new TestProgram();
                Model model = Program.Model;
                // Appends under the lock, so each flip of IsUpdating is recorded in the order it
                // is raised.
                model.UpdatingManager.EventIsUpdatingChanged += (s, e) => { lock (Flags) Flags.Add(model.UpdatingManager.IsUpdating); };
                // The preference selects the lounge player. WaitFor waits until the main page has
                // a selection, and Select then repeats the choice as the page's script would.
                model.Preferences.SelectedProductUdn = kLounge;
                TestProgram.WaitFor(() => model.MainPage.Selected != null);
                Select(kLounge);
                Browser = new TestBrowser(model.PageServer.PageUri(model.UpdatePage));
            }

            /// <summary>
            /// Uri("fw.zip") is the server's URI for the key "fw.zip" in Files.
            /// </summary>
            public string Uri(string aName) { return iServer.GetUri(new[] { aName }); }

            // Selects the player on the main page, as its browser script does.
            public void Select(string aUdn)
            {
                // A short-lived main page session, closed right after the one message is sent.
                using (var main = new TestBrowser(Program.Model.PageServer.PageUri(Program.Model.MainPage)))
                {
                    main.Send("Select", aUdn);
                }
            }

            // The page's updater with this id once it meets the condition; every state of it is kept in Seen.
            public JToken Updater(string aId, Func<JToken, bool> aCondition)
            {
                // Waits up to 90 s. Each round takes one message and looks in its value array for
                // the updater with this id; messages without it are skipped.
                for (DateTime end = DateTime.UtcNow.AddSeconds(90); ; )
                {
                    Assert.True(DateTime.UtcNow < end, "no updater " + aId + " as expected");
                    JToken updater = Browser.Receive(1)[0]["value"].FirstOrDefault(u => (string)u["Id"] == aId);
                    if (updater != null)
                    {
                        Seen.Add(updater);
                        if (aCondition(updater))
                            return updater;
                    }
                }
            }

            /// <summary>
            /// The value object is serialised to a JSON string, e.g. new { Id = kMac } becomes an
            /// object with one Id field.
            /// </summary>
            public void Send(string aName, object aValue) { Browser.Send(aName, JObject.FromObject(aValue).ToString()); }

            /// <summary>
            /// A held path blocks this request for up to 60 s until its handle is set; the file is
            /// then answered from Files, or with 404.
            /// </summary>
            Task Serve(IDictionary<string, object> e)
            {
                System.Threading.WaitHandle hold;
                if (Holds.TryGetValue(((string)e["owin.RequestPath"]).TrimStart('/'), out hold))
                    hold.WaitOne(60000);
                return TestProgram.Answer(e, Files);
            }

            /// <summary>
            /// The browser is closed before the program, and the program before the server it
            /// fetches from. KONFIG_DEVICES is cleared and the measurements URI is restored.
            /// </summary>
            public void Dispose()
            {
                Browser.Dispose();
                Program.Dispose();
                iServer.Dispose();
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", null);
                Environment.SetEnvironmentVariable("KONFIG_MEASUREMENTS_URI", iMeasurements);
            }
        }


        static bool Status(JToken aUpdater, string aStatus) { return (string)aUpdater["Status"] == aStatus; }

        [Fact]
        public void PlayerSoftwareUpdateFailsOnAMissingDownloadThenCompletesWithTheNewVersion()
        {
            using (var rig = new Rig("bookshelf-one-100"))
            {
                Model model = rig.Program.Model;
                // {0} becomes the download URI and {1} any extra release fields. The studio
                // variant is listed for pcas 3101.
                string release = "{\"releases\":[{\"date\":\"2026-03-01T00:00:00\",\"version\":\"4.90.1\",\"minkonfigversion\":\"1.0.0\",\"quality\":\"release\",\"variantids\":[\"studio\"],\"exaktlink\":\"3\",\"uri\":\"{0}\"{1}}],"
                    + "\"productsV2\":[{\"pcas\":[\"3101\"],\"variantid\":\"studio\"}]}";
                // bad.json points at missing.zip, which has no entry in Files, so its download
                // gets a 404.
                rig.Files["bad.json"] = Utf8(release.Replace("{0}", rig.Uri("missing.zip")).Replace("{1}", ""));
                rig.Files["device.json"] = Utf8(release.Replace("{0}", rig.Uri("fw.zip")).Replace("{1}", ",\"releasenotesuri\":\"" + rig.Uri("notes.html")
                    + "\",\"privacyversion\":3,\"privacyuri\":\"" + rig.Uri("privacy.txt") + "\""));
                // The zip holds two roms; only studio.rom carries the released version 4.90.1.
                rig.Files["fw.zip"] = Zip("roms/studio.rom", "image version=\"4.90.1\"", "roms/other.rom", "image version=\"1.0\"");
                rig.Files["privacy.txt"] = Utf8("We keep nothing.");

                // A download that fails ends Failed, the program updating until the OK.
                model.Preferences.DeviceFeed = rig.Uri("bad.json");
                // Waits for the update offer before asking for it.
                rig.Updater(kMac, u => Status(u, "NotStarted"));
                rig.Send("Update", new { Id = kMac });
                // The program stays updating after a failure until the page sends UpdateOk.
                Assert.StartsWith("Software Download Failed", (string)rig.Updater(kMac, u => Status(u, "Failed"))["Message"]);
                Assert.True(model.UpdatingManager.IsUpdating);
                rig.Send("UpdateOk", new { Id = kMac });
                rig.Updater(kMac, u => Status(u, "NotStarted"));
                Assert.False(model.UpdatingManager.IsUpdating);

                // Failed again, then left for another player without the OK: the program is not updating.
                rig.Send("Update", new { Id = kMac });
                rig.Updater(kMac, u => Status(u, "Failed"));
                // Selecting another player while the update is Failed ends the updating state
                // without any OK.
                rig.Select(kFallback);
                Assert.False(model.UpdatingManager.IsUpdating);
                rig.Select(kLounge);

                // The served firmware: the player takes it, restarts with its version and agrees to the privacy policy.
                model.Preferences.DeviceFeed = rig.Uri("device.json");
                // Waiting on the release notes URI skips states still built from bad.json, which
                // would also read NotStarted.
                JToken updater = rig.Updater(kMac, u => (string)u["Description"]["ReleaseNotesUri"] == rig.Uri("notes.html"));
                Assert.Equal("4.90.1", (string)updater["NewVersion"]);
                Assert.True((bool)updater["IsStable"] && !(bool)updater["RequiresKonfigUpdate"]);
                Assert.Equal("We keep nothing.", (string)updater["Description"]["PrivacyContent"]);
                // The consent the page sends once the user agrees to the policy shown.
                rig.Send("Update", new { Id = kMac, PrivacyDetails = new JObject { ["policyVersion"] = updater["Description"]["PrivacyVersion"] }.ToString() });
                rig.Updater(kMac, u => Status(u, "Complete"));
                // Seen must hold a Started state with progress strictly between 0 and 100, so
                // progress was reported mid-update.
                Assert.Contains(rig.Seen, u => Status(u, "Started") && (uint)u["Progress"] > 0 && (uint)u["Progress"] < 100);
                ICpDeviceReprogrammable player = CpDeviceReprogrammable.Get(kLounge);
                TestProgram.WaitFor(() => player.SoftwareVersion == "4.90.1" && player.PrivacyAgreedVersion == 3);
                Assert.False(model.UpdatingManager.IsUpdating);
                // Three updates, each true then false: the first failure until its OK, the second
                // until the other player was selected, and the successful one.
                Assert.Equal(new[] { true, false, true, false, true, false }, rig.Flags);

                // Up to date: once the OK is given, nothing is left to list.
                rig.Send("UpdateOk", new { Id = kMac });
                // After the OK, polling continues until a message lists no updaters at all.
                TestProgram.WaitFor(() => !rig.Browser.Receive(1)[0]["value"].Any());
            }
        }

        /// <summary>
        /// The id also serves as Name and as a relative Uri, so each artifact downloads from the
        /// Files key of that id. aDay sets the day of the month in Date, so bs2 with "5" is newer
        /// than bs1 with "1".
        /// </summary>
        static string Artifact(string aId, string aDay, string aType, string aAttributes)
        {
            return "{\"Id\":\"" + aId + "\",\"Date\":\"" + aDay + " Mar 2026 10:00:00\",\"Name\":\"" + aId + "\",\"Description\":\"d\",\"Type\":\"" + aType + "\",\"Author\":\"a\",\"Version\":\"1.0\",\"Quality\":\"stable\",\"Uri\":\""
                + aId + "\",\"Notes\":[\"" + aId + " notes\"],\"Attributes\":{\"minkonfigversion\":\"1.0\"," + aAttributes + "}}";
        }

        // The compatibility feed with the speakers' stored bitstream bs1 (on Exakt link aLink1) and
        // a newer bs2 (on aLink2), its compiler and designs, the assets, and measurements dated after
        // the speakers' for 2000101.
        static void ServeExakt(Rig aRig, string aLink1, string aLink2)
        {
            // Only the Exakt link differs between the two bitstreams.
            Func<string, string> bitstream = link => "\"exaktlink\":\"" + link + "\",\"exaktengine\":\"2\",\"pcas\":\"2101\",\"channels\":\"1\"";
            string speaker = "\"speakertype\":\"bookshelf\",\"speakermanufacturer\":\"peldevio\"";
            // Five artifacts: two bitstreams, the compiler, a speaker design and a physical
            // speaker design, with engine and XML versions that agree with one another.
            aRig.Files["exakt.json"] = Utf8("[" + string.Join(",", Artifact("bs1", "1", "bitstream", bitstream(aLink1)), Artifact("bs2", "5", "bitstream", bitstream(aLink2)),
                Artifact("cp", "1", "compiler", "\"exaktengine\":\"2\",\"speakerdesignxml\":\"2\",\"speakerphysicalmetricsxml\":\"1\",\"measurementxml\":\"4\""),
                Artifact("sd", "1", "speakerdesign", "\"speakerdesignxml\":\"2\",\"pcas\":\"2101\",\"channels\":\"1\",\"streamid\":\"s\"," + speaker),
                Artifact("ps", "1", "physicalspeakerdesign", "\"speakerphysicalmetricsxml\":\"1\"," + speaker)) + "]");
            aRig.Files["bs1"] = Utf8("bitstream 1");
            // Unlike bs1, bs2 embeds a firmware block with version 1.3.0 for pcas 2101.
            aRig.Files["bs2"] = Utf8("bitstream 2 <firmware><version>1.3.0</version><pcas>2101</pcas></firmware>");
            // The compiler is served as the bytes of the assembly that holds the Compiler type.
            aRig.Files["cp"] = File.ReadAllBytes(typeof(Peldevio.ossExaktEngine.Compiler).Assembly.Location);
            aRig.Files["sd"] = Utf8("<SpeakerDesign/>");
            aRig.Files["ps"] = Utf8("<SpeakerMetrics/>");
            aRig.Files["m/peldevio/bookshelf/2000101"] = Utf8("<Device><SerialNumber>2000101</SerialNumber><LastUpdate>2026-03-04T00:00:00</LastUpdate></Device>");
            // The assets zip describes product 2101 as "Bookshelf One", the model name the update
            // page reports.
            byte[] assets = Zip("Assets/AssetsV3.json", "{\"productVariantInfo\":[{\"id\":[\"2101\",\"2102\"],\"name\":\"Bookshelf One\",\"imageUri\":\"p.png\"}],\"connectionInfo\":[],"
                + "\"speakerVariantInfo\":[{\"manufacturerId\":\"peldevio\",\"modelId\":\"bookshelf\",\"name\":\"Bookshelf One\",\"imageUri\":\"s.png\"}],\"systemVariantInfo\":[],"
                + "\"manufacturerInfo\":[{\"id\":\"peldevio\",\"name\":\"Peldevio\",\"imageUri\":\"m.png\"}],\"physicalSpeakerDesignInfo\":[],\"surfaceConstructionInfo\":[],\"surfaceFeatureInfo\":[]}");
            aRig.Files["assets.zip"] = assets;
            // The asset feed gives the zip's MD5 as lowercase hex from TestProgram.Md5.
            aRig.Files["assets.json"] = Utf8("[{\"name\":\"a\",\"md5\":\"" + Md5(assets)
                + "\",\"type\":\"konfig\",\"uri\":\"" + aRig.Uri("assets.zip") + "\"}]");
            // The feeds are set last, once every file they point to is in place.
            aRig.Program.Model.Preferences.ExaktFeed = aRig.Uri("exakt.json");
            aRig.Program.Model.Preferences.AssetFeed = aRig.Uri("assets.json");
        }

        // Release 4.90.1 of the player, on Exakt link aLink.
        static void ServeFirmware(Rig aRig, string aLink)
        {
            // A single release, 4.90.1 for the studio variant, whose Exakt link is set by the
            // caller.
            aRig.Files["device.json"] = Utf8("{\"releases\":[{\"date\":\"2026-03-01T00:00:00\",\"version\":\"4.90.1\",\"minkonfigversion\":\"1.0.0\",\"quality\":\"release\","
                + "\"variantids\":[\"studio\"],\"exaktlink\":\"" + aLink + "\",\"uri\":\"" + aRig.Uri("fw.zip") + "\"}],\"productsV2\":[{\"pcas\":[\"3101\"],\"variantid\":\"studio\"}]}");
            aRig.Files["fw.zip"] = Zip("roms/studio.rom", "image version=\"4.90.1\"");
            aRig.Program.Model.Preferences.DeviceFeed = aRig.Uri("device.json");
        }

        /// <summary>
        /// Single throws unless the selected player's hub has exactly one device with this id.
        /// </summary>
        static string CrossoverXml(Model aModel, string aId)
        {
            return ((CpDeviceRecognisedCyreTro)aModel.MainPage.Selected).Hub.Devices.Single(d => d.Id == aId).DeviceSettings.CrossoverXml;
        }

        [Fact]
        public void SpeakerWithAnOlderRoomConfigurationIsReprogrammedThroughTheExaktServer()
        {
            using (var rig = new Rig("bs1", "cp", "sd", "ps"))
            {
                Model model = rig.Program.Model;
                // Both bitstreams are on link 3, so no incompatibility is offered, only the newer
                // bitstream and measurements.
                ServeExakt(rig, "3", "3");

                // The newer bitstream and the newer measurements, in the release notes.
                const string id = "310100001-2000101";
                JToken updater = rig.Updater(id, u => Status(u, "NotStarted"));
                Assert.Equal("Bookshelf One", (string)updater["Description"]["Model"]);
                // The release notes combine bs2's notes with a heading for the speaker's newer
                // measurement data.
                string notes = new WebClient().DownloadString((string)updater["Description"]["ReleaseNotesUri"]);
                Assert.Contains("bs2 notes", notes);
                Assert.Contains("Bookshelf One (2000101) Measurement Data", notes);
                Assert.Contains("</body>", notes);

                rig.Send("Update", new { Id = id });
                rig.Updater(id, u => Status(u, "Complete"));
                // The update runs as three tasks, and the second one was seen running.
                Assert.Contains(rig.Seen, u => Status(u, "Started") && (bool)u["Description"]["Updating"] && (string)u["Message"] == "Updating device (task 2 of 3)");
                // The lines about this speaker are cut before "exakt/", leaving the three commands
                // in order: reprogram, then the crossover, then the EQ.
                Assert.Equal(new[] { "Exakt.Reprogram ", "Exakt.Set xover persist ", "Exakt.Set eq persist " },
                    SimulatedDevice.Find(kLounge).Log.Where(l => l.Contains(" exakt/2000101 http")).Select(l => l.Substring(0, l.IndexOf("exakt/"))));

                // The speaker holds the new artifacts and measurement date.
                TestProgram.WaitFor(() => CrossoverXml(model, "exakt/2000101").Contains("<Id>bs2</Id>"));
                // The speaker's crossover records the newer measurement date from the served
                // measurement file.
                Assert.Contains("<Date>2026-03-04T00:00:00</Date>", CrossoverXml(model, "exakt/2000101"));
                // One update gives one true and one false.
                Assert.Equal(new[] { true, false }, rig.Flags);
            }
        }

        [Fact]
        public void IncompatiblePairOffersBothChoicesAndTheSecondUpdatesTheSpeakersAlone()
        {
            using (var rig = new Rig("bs1", "cp", "sd", "ps"))
            {
                // The speakers are on Exakt link 2 and the player on 3: either the player goes to a
                // release on link 2, or the speakers go to bs2 on link 3.
                Model model = rig.Program.Model;
                // With firmware on link 2 and bs1 on 2 but bs2 on 3, two ways out are offered.
                ServeFirmware(rig, "2");
                ServeExakt(rig, "2", "3");

                const string id = kMac + "-incompatible";
                // Waits until the second choice lists two updates.
                JToken updater = rig.Updater(id, u => u["Updates2"] != null && u["Updates2"].Count() == 2);
                Assert.True((bool)updater["Do1"]);
                // Version2 is the version the player keeps under the second choice, as checked
                // after the update.
                Assert.Equal(new[] { "4.90.1", "4.80.100" }, new[] { (string)updater["Version1"], (string)updater["Version2"] });
                Assert.Equal("DeviceUpdateDs", (string)updater["Updates1"].Last()["Type"]);

                // Setting do1 to False selects the second choice.
                rig.Send("SetParameter", new { Id = id, Key = "do1", Value = "False" });
                rig.Updater(id, u => !(bool)u["Do1"]);
                rig.Send("Update", new { Id = id });
                rig.Updater(id, u => Status(u, "Complete"));
                // Both speakers, 2000101 and 2000102, end up holding bs2.
                TestProgram.WaitFor(() => CrossoverXml(model, "exakt/2000101").Contains("<Id>bs2</Id>") && CrossoverXml(model, "exakt/2000102").Contains("<Id>bs2</Id>"));
                Assert.Equal("4.80.100", CpDeviceReprogrammable.Get(kLounge).SoftwareVersion);
                Assert.Equal(new[] { true, false }, rig.Flags);
                // The player received no software update command.
                Assert.DoesNotContain(SimulatedDevice.Find(kLounge).Log, l => l.StartsWith("Volkano.SoftwareUpdate"));
            }
        }

        [Fact]
        public void CrossDependentPairIsOneAtomicUpdateOfTheSpeakersThenThePlayer()
        {
            using (var rig = new Rig("bs1", "cp", "sd", "ps"))
            {
                // Player and speakers on Exakt link 3; the player's new release needs link 4, as does bs2.
                Model model = rig.Program.Model;
                // The player's release and bs2 both need link 4, so neither can go alone.
                ServeFirmware(rig, "4");
                ServeExakt(rig, "3", "4");

                const string id = kMac + "-atomic";
                // Three updates are offered: one Exakt update per speaker, then the player's own
                // update.
                JToken updater = rig.Updater(id, u => u["Updates"].Count() == 3);
                Assert.Equal(new[] { "DeviceUpdateExakt", "DeviceUpdateExakt", "DeviceUpdateDs" }, updater["Updates"].Select(u => (string)u["Type"]));
                rig.Send("Update", new { Id = id });
                rig.Updater(id, u => Status(u, "Complete"));
                TestProgram.WaitFor(() => CpDeviceReprogrammable.Get(kLounge).SoftwareVersion == "4.90.1");
                // Each of the two speakers was reprogrammed once.
                Assert.Equal(2, SimulatedDevice.Find(kLounge).Log.Count(l => l.StartsWith("Exakt.Reprogram ")));
                // The last line that is either a player command or an EQ setting is the software
                // update, so the player was updated after the speakers were configured.
                Assert.Contains("Volkano.SoftwareUpdate 4.90.1", SimulatedDevice.Find(kLounge).Log.Last(l => l.StartsWith("Volkano") || l.StartsWith("Exakt.Set eq")));
                // The whole pair counts as one update: one true and one false.
                Assert.Equal(new[] { true, false }, rig.Flags);
            }
        }

        [Fact]
        public void TwoPlayersUpdatingAtOnceKeepTheProgramUpdatingUntilBothEnd()
        {
            using (var rig = new Rig("bookshelf-one-100"))
            using (var download = new System.Threading.ManualResetEvent(false))
            {
                // The fallback player is back, updated, at least 3 s after the lounge player.
                string fallbackWhenDone = null;
                // Records the fallback player's version at each flip; the value left is the one at
                // the last flip, when updating ends.
                rig.Program.Model.UpdatingManager.EventIsUpdatingChanged += (s, e) => fallbackWhenDone = CpDeviceReprogrammable.Get(kFallback).SoftwareVersion;
                // The lounge player's update starts; another player is selected, and its update
                // starts too before the firmware is downloaded.
                ServeFirmware(rig, "3");
                // Holding fw.zip keeps both updates waiting, so the second one starts before
                // either has its firmware.
                rig.Holds["fw.zip"] = download;
                rig.Updater(kMac, u => Status(u, "NotStarted"));
                rig.Send("Update", new { Id = kMac });
                rig.Updater(kMac, u => Status(u, "Started"));
                rig.Select(kFallback);
                rig.Updater(kFallbackMac, u => Status(u, "NotStarted"));
                rig.Send("Update", new { Id = kFallbackMac });
                rig.Updater(kFallbackMac, u => Status(u, "Started"));
                // Releases the held download to both updates at once.
                download.Set();

                rig.Updater(kFallbackMac, u => Status(u, "Complete"));
                TestProgram.WaitFor(() => CpDeviceReprogrammable.Get(kLounge).SoftwareVersion == "4.90.1" && !rig.Program.Model.UpdatingManager.IsUpdating);
                // The overlapping updates make a single true then false, not one pair each.
                Assert.Equal(new[] { true, false }, rig.Flags);
                // The last flip came only once the slower-rebooting fallback player reported the
                // new version.
                Assert.Equal("4.90.1", fallbackWhenDone);
            }
        }
    }
}
