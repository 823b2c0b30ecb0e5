/*
 * Tests the program's start and shutdown, its HTTP file server, the migration of an older data
 * folder and the persistence of preferences across restarts. Each test builds a TestProgram, which
 * starts the model on a temporary data folder or a given one, and disposes it. The static
 * Model.Instance and AppKonfig.Instance are set while a program runs and checked to be null after
 * disposal. The test that changes XDG_DATA_HOME restores the old value in finally, so later tests
 * see the environment as before.
 */
using System;
using System.IO;
using System.Net;
using Peldevio.Konfig;
using Xunit;

namespace Konfig.Tests
{
    public class StartTests
    {
        [Fact]
        public void ProgramStartsServesItsMainPageAndDisposes()
        {
            // Declared outside the using block so the same URI can be requested again once the
            // program is disposed.
            string uri;
            using (var program = new TestProgram())
            {
                // Model.Start publishes the model it returns as the process-wide instance, so both
                // references are the same object.
                Assert.Same(program.Model, Model.Instance);
                Assert.Equal("Konfig", AppKonfig.Instance.Name);
                uri = program.Model.MainPageUri;
                // The main page is fetched over real HTTP, and it names the browser script
                // xapp.js.
                using (var client = new WebClient())
                    Assert.Contains("xapp.js", client.DownloadString(uri));
            }
            // After Dispose both static instances are cleared and the main page no longer answers,
            // so the last download throws.
            Assert.Null(Model.Instance);
            Assert.Null(AppKonfig.Instance);
            Assert.Throws<WebException>(() => new WebClient().DownloadString(uri));
        }

        [Fact]
        public void HttpServerServesFilesAtItsUrisAndIsRebuiltWhenTheAdapterChanges()
        {
            using (var program = new TestProgram())
            {
                // The file goes into the program's own data folder, and the server maps it to a
                // URI through GetUri.
                string file = Path.Combine(program.DataPath, "firmware.bin");
                File.WriteAllText(file, "firmware image");
                var server = program.Model.HttpServer;
                bool changed = false;
                server.EventUriChanged += (s, e) => changed = true;
                // The handler is attached before this call, so changed being true shows that
                // setting the subnet raised EventUriChanged on that server object.
                program.Model.SetSubnet(program.Model.AdapterList.Current);
                Assert.True(changed);
                string uri = server.GetUri(file);
                Assert.StartsWith("http://127.0.0.1:", uri);
                // WaitFor polls every 50 ms up to 200 times, about 10 s in all, so a WebException
                // while the rebuilt server starts listening counts as not yet rather than as
                // failure.
                TestProgram.WaitFor(() =>
                {
                    try { return new WebClient().DownloadString(uri) == "firmware image"; }
                    catch (WebException) { return false; }
                });
                // Appending "0" gives a path with no file behind it, and the 404 is read from the
                // exception's response.
                var missing = Assert.Throws<WebException>(() => new WebClient().DownloadString(uri + "0"));
                Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
            }
        }

        [Fact]
        public void MigratorCarriesOldOptionsIntoPreferences()
        {
            // The variable is set to a fresh folder before Migrator is built, so OldDataPath is
            // read with it in place.
            string home = TestProgram.TempFolder("konfig-home");
            string old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            try
            {
                string oldData = new Migrator().OldDataPath;
                Directory.CreateDirectory(Path.Combine(oldData, "OptimisationSettings"));
                File.WriteAllText(Path.Combine(oldData, "OptimisationSettings", "room.xml"), "<Optimisation/>");
                // The three keys map to FirmwareBeta, MasterFeed and AppCheckForUpdates in the
                // assertions below.
                File.WriteAllText(Path.Combine(oldData, "Options.xml"),
                    "<Dictionary><Entry><Key>konfig.firmwarebeta</Key><Value>true</Value></Entry>" +
                    "<Entry><Key>konfig.masterfeed</Key><Value>http://127.0.0.1:1/master.json</Value></Entry>" +
                    "<Entry><Key>autoupdate</Key><Value>false</Value></Entry></Dictionary>");
                using (var program = new TestProgram())
                {
                    var preferences = program.Model.Preferences;
                    Assert.True(preferences.FirmwareBeta);
                    Assert.Equal("http://127.0.0.1:1/master.json", preferences.MasterFeed);
                    Assert.False(preferences.AppCheckForUpdates);
                    // Migration copies the OptimisationSettings folder into the new data folder
                    // and leaves a MIGRATED marker in the old one.
                    Assert.True(File.Exists(Path.Combine(program.DataPath, "OptimisationSettings", "room.xml")));
                    Assert.True(File.Exists(Path.Combine(oldData, "MIGRATED")));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);
            }
        }

        [Fact]
        public void PreferencesSurviveReopenAndAnUnreachableFeedIsLogged()
        {
            // The same data folder is shared by the two programs built below, one after the other.
            string data = TestProgram.TempFolder("konfig-data");
            using (var program = new TestProgram(data))
            {
                program.Model.Preferences.SelectedProductUdn = "uuid:player";
                program.Model.Preferences.FirmwareBeta = true;
                // The feeds' addresses are those of test.runsettings, where nothing listens.
                TestProgram.WaitFor(() =>
                {
                    // FileShare.ReadWrite lets this read share the log with a writer that still
                    // has it open.
                    using (var log = new FileStream(Path.Combine(data, "Logs", "Konfig.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        return new StreamReader(log).ReadToEnd().Contains("unavailable from http://127.0.0.1:9/");
                });
            }
            // A second program on the same folder must read back what the first one set.
            using (var program = new TestProgram(data))
            {
                Assert.Equal("uuid:player", program.Model.Preferences.SelectedProductUdn);
                Assert.True(program.Model.Preferences.FirmwareBeta);
            }
        }
    }
}
