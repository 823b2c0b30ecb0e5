/*
 * Drives the room optimisation page against a local HTTP server that serves the feeds, the asset
 * package and a compiler assembly, and keeps any posted bodies. Each Rig writes a player
 * description into a temporary devices folder and points the program at it and at the server
 * through environment variables. It starts the program twice on one data folder, so the second
 * start finds the player and master feed already chosen. A pump task copies the page's messages
 * into Json, Saved and a mark count that Send waits on, so the checks after each command see its
 * result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Http;
using Newtonsoft.Json.Linq;
using Peldevio.Konfig;
using Peldevio.ossExaktXml;
using Xunit;
using static Konfig.Tests.TestProgram;

namespace Konfig.Tests
{
    // The room optimisation of the stand-in lounge player (two Exakt speakers) on feeds served here.
    public class OptimisationTests
    {
        const string kLounge = "4c494e4e-0026-0f21-0001-000000000001";

        // The program started with the lounge player remembered from an earlier run, whose speakers
        // carry the served room configuration (and aEq, when given, as their stored EQ), and the
        // optimisation page: one browser session follows it, another sends to it.
        sealed class Rig : IDisposable
        {
            /// <summary>
            /// Served files keyed by the single path segment that Uri builds, so a test can remove
            /// an entry, as with cp.dll, to make that download fail.
            /// </summary>
            public readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
            /// <summary>
            /// Bodies of POST requests keyed by request path without its leading slash; Serve fills
            /// it on the server's threads and the tests read it afterwards.
            /// </summary>
            public readonly ConcurrentDictionary<string, string> Posted = new ConcurrentDictionary<string, string>();
            public TestProgram Program;
            // The page's last "Optimisation" and "Settings" messages.
            public JObject Json;
            public JArray Saved;
            readonly HttpFramework iServer;
            readonly string iNcsi;
            TestBrowser iView;
            TestBrowser iSender;
            Task iPump;
            /// <summary>
            /// iMarks counts marks sent from the test thread and iMarked holds the last one the
            /// view received; Send waits until they match.
            /// </summary>
            int iMarks;
            int iMarked;

            public Rig(string aEq = "")
            {
                iServer = TestProgram.Serve(new HttpFramework(Serve, 8, 0, "127.0.0.1"));
                Files["ncsi.txt"] = Utf8("Connectivity NCSI");
                Files["master.json"] = Utf8("{\"version\":\"1\",\"exakt\":\"exakt.json\",\"assets\":\"assets.json\",\"device\":\"device.json\",\"application\":\"app.json\"}");
                Files["exakt.json"] = Utf8("[" + string.Join(",", new[] {
                    Artifact("bs", "bitstream", "bs.bin", "\"exaktlink\":\"3\",\"exaktengine\":\"2\",\"pcas\":\"2101\",\"channels\":\"1\""),
                    Artifact("cp", "compiler", "cp.dll", "\"exaktengine\":\"2\",\"speakerdesignxml\":\"2\",\"speakerphysicalmetricsxml\":\"1\",\"measurementxml\":\"1\""),
                    Artifact("sd", "speakerdesign", "sd.xml", "\"speakerdesignxml\":\"2\",\"pcas\":\"2101\",\"channels\":\"1\",\"speakertype\":\"bookshelf\",\"streamid\":\"s\",\"speakermanufacturer\":\"peldevio\""),
                    Artifact("ps", "physicalspeakerdesign", "ps.xml", "\"speakerphysicalmetricsxml\":\"1\",\"speakertype\":\"bookshelf\",\"speakermanufacturer\":\"peldevio\"") }) + "]");
                string metrics = Serialiser.Serialise(new SpeakerMetricsV1 { Manufacturer = "peldevio", Model = "bookshelf", Width = 0.2, XYMeas = "front", ZMeas = "floor", Ports = new SpeakerMetricsV1.Port[0],
                    DriveUnits = new[] { new SpeakerMetricsV1.DriveUnit { Name = "bass", Position = new Vector { X = 0.1, Y = 0.1, Z = 0.4 }, RoomModeSource = true } } });
                Files["bs.bin"] = Utf8("bitstream");
                // The compiler artifact is the assembly that holds the engine's Compiler type,
                // read from disk, so the downloaded compiler is a loadable assembly.
                Files["cp.dll"] = File.ReadAllBytes(typeof(Peldevio.ossExaktEngine.Compiler).Assembly.Location);
                Files["ps.xml"] = Utf8(metrics);
                Files["sd.xml"] = Utf8(Serialiser.Serialise(new SpeakerDesignV2 { Crossover = new SpeakerDesignV2.Xover { Design = new SpeakerDesignV2.Design {
                    Speakers = new[] { new SpeakerDesignV2.Speaker { DriveUnits = new[] { new SpeakerDesignV2.DriveUnit { Name = "bass", Eq = new SpeakerDesignV2.Sos[0], Filter = new SpeakerDesignV2.Sos[0] } } } } } } }));
                // The asset package carries the same metrics document as ps.xml, at the path its
                // physicalSpeakerDesignInfo entry names.
                byte[] zip = Zip("Assets/AssetsV3.json", "{\"productVariantInfo\":[{\"id\":[\"2101\",\"2102\"],\"name\":\"Bookshelf One\",\"imageUri\":\"p.png\"}],\"connectionInfo\":[],"
                    + "\"speakerVariantInfo\":[{\"manufacturerId\":\"peldevio\",\"modelId\":\"bookshelf\",\"name\":\"Bookshelf One\",\"imageUri\":\"s.png\"}],\"systemVariantInfo\":[],"
                    + "\"manufacturerInfo\":[{\"id\":\"peldevio\",\"name\":\"Peldevio\",\"imageUri\":\"m.png\"}],\"physicalSpeakerDesignInfo\":[{\"manufacturerId\":\"peldevio\",\"modelId\":\"bookshelf\",\"uri\":\"Assets/ps.xml\"}],"
                    + "\"surfaceConstructionInfo\":[{\"name\":\"Unknown\",\"description\":\"d\",\"type\":\"unknown\",\"surfaceType\":\"any\",\"absorption\":0.1}],\"surfaceFeatureInfo\":[]}", "Assets/ps.xml", metrics);
                Files["assets.zip"] = zip;
                // The listed checksum is computed from the same bytes served as assets.zip, so it
                // agrees with what the program downloads.
                Files["assets.json"] = Utf8("[{\"name\":\"a\",\"md5\":\"" + Md5(zip)
                    + "\",\"type\":\"konfig\",\"uri\":\"" + Uri("assets.zip") + "\"}]");

                // The lounge player alone, its speakers configured with the served artifacts.
                string devices = TestProgram.TempFolder("konfig-devices");
                // With the default empty aEq the second Replace leaves the description unchanged;
                // otherwise aEq is inserted right after the closing xover tag.
                File.WriteAllText(Path.Combine(devices, "player-lounge.xml"), File.ReadAllText(Path.Combine(CyreTro.Net.Device.SimulatedDevice.Folder, "player-lounge.xml"))
                    .Replace("<BuildArtifact><Id>bookshelf-one-100</Id></BuildArtifact>", string.Concat(new[] { "bs", "cp", "sd", "ps" }.Select(id => "<BuildArtifact><Id>" + id + "</Id></BuildArtifact>")))
                    .Replace("</xover>", "</xover>" + aEq));
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", devices);
                // Kept so Dispose can put it back; KONFIG_DEVICES is simply cleared there instead.
                iNcsi = Environment.GetEnvironmentVariable("KONFIG_NCSI_URI");
                Environment.SetEnvironmentVariable("KONFIG_NCSI_URI", Uri("ncsi.txt"));
                // A constructor that throws hands no object to the using statement, so the rig
                // disposes itself before rethrowing, which stops the server and restores the
                // environment.
                try
                {
                    Start();
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }

            void Start()
            {
                string data = TestProgram.TempFolder("konfig-data");
                // The earlier program only sets preferences and is disposed before the next one
                // opens the same data folder, so the second start reads them as left by a previous
                // run.
                using (var earlier = new TestProgram(data))
                {
                    earlier.Model.Preferences.SelectedProductUdn = kLounge;
                    earlier.Model.Preferences.MasterFeed = Uri("master.json");
                }
                Program = new TestProgram(data);
                string page = Program.Model.PageServer.PageUri(Program.Model.OptimisationPage);
                // Two sessions on one page: only the pump task below reads the view, and the
                // sender only carries commands, so reading never shares a session with sending.
                iView = new TestBrowser(page);
                iSender = new TestBrowser(page);
                iPump = Task.Run(() =>
                {
                    try
                    {
                        // Messages are handled in arrival order. An Optimisation value replaces
                        // Json (null if it is not an object), Settings replaces Saved, and any
                        // other name is read as a mark number. The loop stops at End, and any
                        // exception, such as one from a closed session, ends the task quietly.
                        for (JToken m = iView.Receive(1)[0]; (string)m["name"] != "End"; m = iView.Receive(1)[0])
                        {
                            if ((string)m["name"] == "Optimisation") Json = m["value"] as JObject;
                            else if ((string)m["name"] == "Settings") Saved = (JArray)m["value"];
                            else iMarked = (int)m["value"];
                        }
                    }
                    catch (Exception) { }
                });
                // Type stays null until the first Optimisation message, so this waits for the
                // page's first state before any test runs.
                TestProgram.WaitFor(() => new[] { "unoptimised", "unrecognised" }.Contains(Type));
            }

            static string Artifact(string aId, string aType, string aUri, string aAttributes)
            {
                // Builds one feed entry by plain concatenation, so aAttributes must already be
                // JSON pairs; for example "channels":"1" gives Attributes
                // {"minkonfigversion":"1.0","channels":"1"}.
                return "{\"Id\":\"" + aId + "\",\"Date\":\"1 Mar 2026 10:00:00\",\"Name\":\"n\",\"Description\":\"d\",\"Type\":\"" + aType + "\",\"Author\":\"a\",\"Version\":\"1.0\",\"Quality\":\"stable\",\"Uri\":\""
                    + aUri + "\",\"Notes\":[\"n\"],\"Attributes\":{\"minkonfigversion\":\"1.0\"," + aAttributes + "}}";
            }

            public string Uri(string aName) { return iServer.GetUri(new[] { aName }); }

            // Sends a command as the page does, then waits until the view has every message sent
            // before the command's end.
            public void Send(string aName, string aValue = "")
            {
                // Interlocked gives each call its own increasing number, so the third Send waits
                // for iMarked to reach 3. The mark is queued on the page after the command, so the
                // view meets it after the command's own messages.
                iSender.Send(aName, aValue);
                int mark = Interlocked.Increment(ref iMarks);
                Program.Model.OptimisationPage.Send("Mark", new CyreTro.Xapp.JsonValueUint((uint)mark));
                TestProgram.WaitFor(() => iMarked == mark);
            }

            // The room parameters for a 5 x 4 x 2.5 m room, set and calculated.
            public void CalculateFiveMetreRoom(JObject aParameters)
            {
                // Values are strings, as the page sends them, and each speaker gets the same ideal
                // position; the document echoes them back, so RoomDimensions X returns as "5".
                aParameters["RoomDimensions"] = JObject.Parse("{\"X\":\"5\",\"Y\":\"4\",\"Z\":\"2.5\"}");
                aParameters["ListeningPosition"] = JObject.Parse("{\"X\":\"3.5\",\"Y\":\"2\"}");
                foreach (JObject speaker in aParameters["Speakers"])
                {
                    speaker["IdealPosition"] = JObject.Parse("{\"X\":\"0.5\",\"Y\":\"1\",\"Z\":\"0.8\"}");
                }
                // Each Send waits for its mark, so when this returns Json holds the state after
                // the filters are calculated.
                Send("SetParameters", aParameters.ToString());
                Send("CalculateFilters");
            }
            /// <summary>
            /// Json is read once into a local because the pump task may replace it between the null
            /// check and the index.
            /// </summary>
            public string Type { get { var json = Json; return json == null ? null : (string)json["type"]; } }
            public string[] SavedIds { get { return Saved.Select(s => (string)s["id"]).ToArray(); } }

            Task Serve(IDictionary<string, object> e)
            {
                if ((string)e["owin.RequestMethod"] == "POST")
                {
                    Posted[((string)e["owin.RequestPath"]).TrimStart('/')] = new StreamReader((Stream)e["owin.RequestBody"]).ReadToEnd();
                }
                return Answer(e, Files);
            }

            public void Dispose()
            {
                // iPump is null only when Start failed before the task began; then there is no
                // long poll to end.
                if (iPump != null)
                {
                    // Ends the view's long poll, which would hold the page server's end.
                    Program.Model.OptimisationPage.Send("End", "");
                    // Waiting before disposing the sessions lets the pump leave its loop on End
                    // rather than on a closed session.
                    iPump.Wait();
                }
                iSender?.Dispose();
                iView?.Dispose();
                Program?.Dispose();
                iServer.Dispose();
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", null);
                Environment.SetEnvironmentVariable("KONFIG_NCSI_URI", iNcsi);
            }
        }


        [Fact]
        public void VersionZeroOptimisationOnboardGivesEnabledConfiguration()
        {
            // A version 0 optimisation onboard, with a configuration that only names its settings,
            // must still give an enabled version 2 configuration.
            string config = Serialiser.Serialise(new OptimisationConfigurationV1 { SettingsId = "s" });
            string v0 = Serialiser.Serialise(new OptimisationV0 { Parameters = new OptimisationV1.RoomParameters() });
            Assert.Equal(0, Optimisation.GetVersion(v0));
            Assert.True(new OptimisationConfigurationV2Factory().Create(config, v0).Enabled);
        }

        [Fact]
        public void RoomModeFiltersUndoAndSettingsListedExportedAndImported()
        {
            using (var rig = new Rig())
            {
                // A player with no stored EQ starts unoptimised, with an empty settings list.
                Assert.Equal("unoptimised", rig.Type);
                Assert.Empty(rig.Saved);
                rig.Send("New");
                // New starts a document with no filters and one speaker entry for each of the
                // player's two speakers.
                JObject document = (JObject)rig.Json["document"];
                Assert.Empty(document["roomModeFilters"]);
                var parameters = (JObject)document["roomParameters"];
                Assert.Equal(2, parameters["Speakers"].Count());
                rig.CalculateFiveMetreRoom(parameters);
                JObject calculated = rig.Json;
                Assert.NotEmpty(calculated["document"]["roomModeFilters"]);
                Assert.Equal("5", (string)calculated["document"]["roomParameters"]["RoomDimensions"]["X"]);
                // Calculating records an undo step. Undo returns to the empty filter list, and
                // Redo must give back the calculated message unchanged, field for field.
                Assert.True((bool)calculated["AllowUndo"]);
                rig.Send("Undo");
                Assert.Empty(rig.Json["document"]["roomModeFilters"]);
                rig.Send("Redo");
                Assert.Equal(calculated.ToString(), rig.Json.ToString());

                // Saved twice: listed newest first; exported, deleted and imported again.
                rig.Send("SaveAs", "first");
                string first = rig.SavedIds.Single();
                Assert.True((bool)rig.Json["currentSettings"]["saved"]);
                rig.Send("SaveAs", "second");
                Assert.Equal(new[] { "second", "first" }, rig.Saved.Select(j => (string)j["description"]));
                string zip = Path.Combine(rig.Program.DataPath, "export.zip");
                // Only the first setting is exported, into the program's data folder. After it is
                // deleted, the import brings it back under the same id, listed last, and loading
                // it restores the calculated document.
                rig.Send("Export", new JObject { ["Filename"] = zip, ["Ids"] = new JArray(first) }.ToString());
                rig.Send("Delete", first);
                Assert.Equal(new[] { "second" }, rig.Saved.Select(j => (string)j["description"]));
                rig.Send("Import", zip);
                Assert.Equal(first, rig.SavedIds.Last());
                rig.Send("Load", first);
                Assert.Equal(calculated["document"].ToString(), rig.Json["document"].ToString());

                // A zip of something else adds no setting.
                string bad = Path.Combine(rig.Program.DataPath, "bad.zip");
                File.WriteAllBytes(bad, Zip("other.xml", "<other/>", "notes.txt", "text"));
                rig.Send("Import", bad);
                Assert.Equal(2, rig.Saved.Count);
            }
        }

        [Fact]
        public void SyncSystemWritesTheEqToBothSpeakers()
        {
            using (var rig = new Rig())
            {
                rig.Send("New");
                rig.CalculateFiveMetreRoom((JObject)rig.Json["document"]["roomParameters"]);
                // A newly calculated document is not on the speakers until SyncSystem runs.
                Assert.False((bool)rig.Json["systemSynced"]);
                rig.Send("SyncSystem");

                // Both speakers hold the compiled <eq> with the optimisation of a 5 m room.
                IExaktHub hub = ((CpDeviceRecognisedCyreTro)rig.Program.Model.MainPage.Selected).Hub;
                // Matches each speaker's stored EQ text: a digest attribute of 64 hex digits, a
                // date, a version 4 Optimisation element and an X of 5 from the room dimensions.
                // Both of the hub's devices must match before systemSynced is checked.
                TestProgram.WaitFor(() => hub.Devices.Count(d => System.Text.RegularExpressions.Regex.IsMatch(d.DeviceSettings.EqXml ?? "",
                    "^<eq digest=\"[0-9a-f]{64}\"><info><date>.*</date></info><Optimisation version=\"4\">.*<X>5</X>")) == 2);
                TestProgram.WaitFor(() => (bool)rig.Json["systemSynced"]);
            }
        }

        [Fact]
        public void VersionFiveOptimisationOnTheSpeakersIsImportedFromTheSystem()
        {
            // A version 4 document, empty apart from its 6 x 4 x 3 m dimensions. It is relabelled
            // as version 5 by editing its serialised version attribute and wrapped, with an
            // enabled configuration, in an eq element that the Rig writes into the speakers'
            // stored EQ.
            var v4 = new OptimisationV4 { CustomFilters = new FilterBell[0], BoundaryOptimisation = new OptimisationV4.BoundaryOpt[0], TimeOfFlightOptimisations = new OptimisationV4.TimeOfFlightOpt[0],
                SpeakerDelayOptimisations = new OptimisationV4.SpeakerDelayOpt[0], Parameters = new OptimisationV4.RoomParameters { RoomDimensions = new VectorNullable { X = 6, Y = 4, Z = 3 },
                Surfaces = new OptimisationV4.Surface[0], Speakers = new OptimisationV4.Speaker[0], AdditionalSubwoofers = new OptimisationV4.AdditionalSubwoofer[0] } };
            string eq = "<eq><info><date><year>2026</year><month>3</month><day>1</day><hour>10</hour><min>0</min><sec>0</sec></date></info>"
                + Serialiser.Serialise(v4).Replace("version=\"4\"", "version=\"5\"") + Serialiser.Serialise(new OptimisationConfigurationV2 { Enabled = true }) + "</eq>";
            using (var rig = new Rig(eq))
            {
                Assert.Equal("unrecognised", rig.Type);
                rig.Send("ImportFromSystem", "from the system");
                JObject json = rig.Json;
                Assert.Equal("6", (string)json["document"]["roomParameters"]["RoomDimensions"]["X"]);
                // lastSyncedOn is formatted from the date fields inside the eq info, and the
                // import becomes the only saved setting, under the description sent.
                Assert.Equal("01/03/26 10:00:00", (string)json["lastSyncedOn"]);
                Assert.Equal("from the system", (string)rig.Saved.Single()["description"]);
            }
        }

        [Fact]
        public void DeviceChangesStillReachTheOptimiserAfterAFailedUpdate()
        {
            using (var rig = new Rig())
            {
                byte[] compiler;
                // Without the compiler on the server, the update that SetEnabled starts fails, and
                // the sender's request raises a WebException.
                rig.Files.TryRemove("cp.dll", out compiler);
                Assert.Throws<System.Net.WebException>(() => rig.Send("SetEnabled", "false"));
                // After the failure, one speaker's channel is moved through the device directly,
                // outside the page.
                IExaktHub hub = ((CpDeviceRecognisedCyreTro)rig.Program.Model.MainPage.Selected).Hub;
                ((IExaktDeviceSinkExternal)hub.Devices.Single(d => d.Id == "exakt/2000101")).SetChannels(new[] { EExaktChannel.FrontRight }, () => { });
                // Each attempt sends New again, so the document is rebuilt from the current
                // speakers until all of them report Right.
                TestProgram.WaitFor(() =>
                {
                    rig.Send("New");
                    return rig.Json["document"]["roomParameters"]["Speakers"].All(s => (string)s["Channel"] == "Right");
                });
            }
        }

        [Fact]
        public void SpeakerInfoAndEmailGoToTheServicesTheSettingsName()
        {
            using (var rig = new Rig())
            {
                // The current service URIs are kept and restored in finally, even if a submission
                // throws, so later tests see the environment unchanged.
                string analytics = Environment.GetEnvironmentVariable("KONFIG_ANALYTICS_URI");
                string registration = Environment.GetEnvironmentVariable("KONFIG_REGISTRATION_URI");
                Environment.SetEnvironmentVariable("KONFIG_ANALYTICS_URI", rig.Uri("analytics"));
                Environment.SetEnvironmentVariable("KONFIG_REGISTRATION_URI", rig.Uri("register"));
                try
                {
                    rig.Send("SubmitSpeakerInfo", "{\"manufacturer\":\"Acme\",\"model\":\"Tower\",\"additionalInfo\":\"big\"}");
                    rig.Send("SubmitEmailInfo", "{\"email\":\"a@b.example\",\"manufacturerId\":\"acme\",\"modelId\":\"tower\"}");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("KONFIG_ANALYTICS_URI", analytics);
                    Environment.SetEnvironmentVariable("KONFIG_REGISTRATION_URI", registration);
                }
                // The analytics post lands at a path ending in the same serial number that the
                // body carries as DsSerialNumber, and the submitted model becomes SpeakerType.
                JObject info = JObject.Parse(rig.Posted["analytics/310100001"]);
                Assert.Equal("Tower", (string)info["UserSubmission"]["SpeakerType"]);
                Assert.Equal("310100001", (string)info["DsSerialNumber"]);
                Assert.Equal("a@b.example", (string)JObject.Parse(rig.Posted["register"])["email"]);
            }
        }
    }
}
