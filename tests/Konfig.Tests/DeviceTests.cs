/*
 * Checks the player list that the main page pushes to a browser: its order, product details,
 * status, diagnostics, and the selection saved to preferences. It then follows players whose
 * description files are deleted, restored and edited while the program runs. Devices reads the
 * page's messages one at a time, keeping the latest "Devices" value until a condition on it holds,
 * and Text picks one field of one player by Udn.
 */
using System;
using System.IO;
using System.Linq;
using Peldevio.Konfig;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Konfig.Tests
{
    // Discovery and recognition of the stand-in's players (stubs/devices) through the program's list.
    public class DeviceTests
    {
        const string kLounge = "4c494e4e-0026-0f21-0001-000000000001";
        const string kFallback = "4c494e4e-0026-0f21-0002-000000000002";

        static string Text(JToken aDevices, string aUdn, string aName)
        {
            // Single throws unless exactly one player carries aUdn, so a missing or duplicated
            // entry fails the test here.
            return (string)aDevices.Single(d => (string)d["Udn"] == aUdn)[aName];
        }

        // The main page's device list once it holds both players.
        static JToken Devices(TestBrowser aBrowser)
        {
            return Devices(aBrowser, d => d.Count() == 2);
        }

        static JToken Devices(TestBrowser aBrowser, Func<JToken, bool> aUntil)
        {
            // Starts as null so that messages arriving before the first "Devices" message are
            // skipped.
            JToken devices = null;
            TestProgram.WaitFor(() =>
            {
                JToken message = aBrowser.Receive(1)[0];
                // Messages with other names leave the last list in place, so other traffic from
                // the page does not reset the wait.
                devices = ((string)message["name"] == "Devices") ? message["value"] : devices;
                return devices != null && aUntil(devices);
            });
            // Returns the first list for which aUntil held, which need not be the newest one the
            // page will send.
            return devices;
        }

        [Fact]
        public void MainPageListsThePlayersSortedWithProductDetailsAndKeepsTheSelection()
        {
            using (var program = new TestProgram())
            using (var browser = new TestBrowser(program.Model.PageServer.PageUri(program.Model.MainPage)))
            {
                JToken devices = Devices(browser);
                // The fallback player comes first even though its Udn sorts after the lounge's, so
                // the order is not plain Udn order.
                Assert.Equal(new[] { kFallback, kLounge }, devices.Select(d => (string)d["Udn"]));
                Assert.Equal("Lounge", Text(devices, kLounge, "Room"));
                Assert.Equal("Studio Player", Text(devices, kLounge, "Name"));
                Assert.Equal("http://127.0.0.1/images/studio-player.png", Text(devices, kLounge, "ImageUri"));
                Assert.Equal("Main", Text(devices, kLounge, "Status"));
                // The fallback player shows a colon-separated hex identifier in place of a room
                // name, and Reprogram as its name.
                Assert.Equal("00:26:0f:21:00:02", Text(devices, kFallback, "Room"));
                Assert.Equal("Reprogram", Text(devices, kFallback, "Name"));
                Assert.Equal("Fallback", Text(devices, kFallback, "Status"));
                // The fallback's ImageUri is relative, so it is fetched from the program's own
                // page server; only the first byte of the body is checked.
                using (var client = new System.Net.WebClient())
                    Assert.Equal(0x89, client.DownloadData(program.Model.MainPageUri + Text(devices, kFallback, "ImageUri"))[0]);
                Assert.False((bool)devices.Single(d => (string)d["Udn"] == kLounge)["Diagnostics"]["CdPlayerProblem"]);

                // A selection sent from the browser reaches the model asynchronously, hence the
                // wait before reading the saved Udn.
                browser.Send("Select", kLounge);
                TestProgram.WaitFor(() => program.Model.MainPage.Selected != null);
                Assert.Equal(kLounge, program.Model.Preferences.SelectedProductUdn);
                // The cast reaches the selected player's reprogramming interface. Its PCB list is
                // ready at once, while its list of exakt devices fills in later.
                ICpDeviceReprogrammable reprogrammable = ((CpDeviceRecognisedCyreTro)program.Model.MainPage.Selected).Reprogrammable;
                Assert.Equal(new[] { "3101", "3102" }, reprogrammable.PcbNumberList);
                TestProgram.WaitFor(() => reprogrammable.ExaktDeviceList.Count() == 2);
                Assert.Equal("3", reprogrammable.ExaktLinkVersion);
            }
        }

        [Fact]
        public void PlayersThatComeChangeAndGoAreNoticedWithTheCdPlayerFlag()
        {
            string folder = TestProgram.TempFolder("konfig-devices");
            // Copies every description file from the default folder into a fresh temporary folder,
            // so the test can edit, delete and restore them without touching the shared files.
            foreach (string file in Directory.GetFiles(CyreTro.Net.Device.SimulatedDevice.Folder, "*.xml"))
            {
                // The lounge player here also reports a CD player problem.
                File.WriteAllText(Path.Combine(folder, Path.GetFileName(file)), File.ReadAllText(file).Replace("attributes=\"Info", "attributes=\"CdPlayerProblem Info"));
            }
            // Set before the program starts so that discovery reads the copied folder. It is
            // cleared in finally so later tests, which run one at a time, see the default folder
            // again.
            Environment.SetEnvironmentVariable("KONFIG_DEVICES", folder);
            try
            {
                using (var program = new TestProgram())
                using (var browser = new TestBrowser(program.Model.PageServer.PageUri(program.Model.MainPage)))
                {
                    JToken diagnostics = Devices(browser).Single(d => (string)d["Udn"] == kLounge)["Diagnostics"];
                    // The diagnostics Id joins a fixed prefix to the player's Udn.
                    Assert.Equal("ProxyCdPlayer-" + kLounge, (string)diagnostics["Id"]);
                    Assert.True((bool)diagnostics["CdPlayerProblem"]);

                    // Files removed, added back and changed during the run are noticed by themselves.
                    string fallback = Path.Combine(folder, "player-fallback.xml");
                    string text = File.ReadAllText(fallback);
                    File.Delete(fallback);
                    Devices(browser, d => d.Count() == 1);
                    // Removing the file drops the player from the list and also switches its
                    // reprogrammable entry, looked up by Udn, to off.
                    TestProgram.WaitFor(() => CpDeviceReprogrammable.Get(kFallback).Status == CpDeviceReprogrammable.EStatus.eOff);
                    File.WriteAllText(fallback, text);
                    Devices(browser);
                    string lounge = Path.Combine(folder, "player-lounge.xml");
                    // Only the room attribute changes here, so waiting for Kitchen shows that an
                    // edit to a known file is picked up, not only additions and removals.
                    File.WriteAllText(lounge, File.ReadAllText(lounge).Replace("room=\"Lounge\"", "room=\"Kitchen\""));
                    Devices(browser, d => d.Count() == 2 && Text(d, kLounge, "Room") == "Kitchen");
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", null);
            }
        }
    }
}
