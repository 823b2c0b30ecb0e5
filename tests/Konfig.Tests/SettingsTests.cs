/*
 * Opens the settings page of a fresh program and checks its first four messages: a header with
 * title, version and company, then three values in order. A full master feed URI is echoed back
 * and stored in preferences. A plain name such as feed.xml gets an invalid message and leaves the
 * stored feed as it was.
 */
using System.Collections.Specialized;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Konfig.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsPageShowsHeaderAndStoresOnlyValidMasterFeed()
        {
            using (var program = new TestProgram())
            using (var browser = new TestBrowser(program.Model.PageServer.PageUri(program.Model.SettingsPage)))
            {
                var messages = browser.Receive(4);
                Assert.Equal("SettingsHeaderChanged", (string)messages[0]["name"]);
                Assert.Equal("Konfig", (string)messages[0]["value"]["Title"]);
                Assert.Equal("1.0.0", (string)messages[0]["value"]["Version"]);
                Assert.Equal("Peldevio", (string)messages[0]["value"]["Company"]);
                Assert.Equal(new JToken[] { false, true, "" }, new[] { messages[1]["value"], messages[2]["value"], messages[3]["value"] });

                browser.Send("SettingsMasterFeed", "http://127.0.0.1:1/master.json");
                Assert.Equal("http://127.0.0.1:1/master.json", (string)browser.Receive(1)[0]["value"]);
                Assert.Equal("http://127.0.0.1:1/master.json", program.Model.Preferences.MasterFeed);

                browser.Send("SettingsMasterFeed", "feed.xml");
                Assert.Equal("SettingsMasterFeedInvalid", (string)browser.Receive(1)[0]["name"]);
                Assert.Equal("http://127.0.0.1:1/master.json", program.Model.Preferences.MasterFeed);

                // The page reacts to the updating manager on its own, with no browser command, by
                // sending the firmware beta option as false.
                program.Model.UpdatingManager.SetUpdating(true);
                var enable = browser.Receive(1)[0];
                Assert.Equal("SettingsEnableFirmwareBeta", (string)enable["name"]);
                Assert.False((bool)enable["value"]);
            }
        }
    }
}
