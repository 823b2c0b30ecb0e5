using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using CyreTro.Xapp;
using Peldevio.Konfig;
using Peldevio.ossExaktCompatibility;
using Xunit;

namespace Konfig.Tests
{
    // Discovery and recognition of the stand-in's players (stubs/devices) through the program's list.
    public class DeviceTests
    {
        const string kLounge = "4c494e4e-0026-0f21-0001-000000000001";
        const string kFallback = "4c494e4e-0026-0f21-0002-000000000002";

        // The program's device list with RecogniserCyreTro, on feeds that have no address yet.
        class Program : IDisposable
        {
            public readonly List<ICpDeviceRecognised> Added = new List<ICpDeviceRecognised>();
            public readonly List<ICpDeviceRecognised> Removed = new List<ICpDeviceRecognised>();
            public readonly CpDeviceRecogniserList List;
            readonly ExaktCompatabilityFeed iExaktFeed;
            readonly AssetManagerFeed iAssetFeed;

            public Program()
            {
                string folder = TempFolder();
                iExaktFeed = new ExaktCompatabilityFeed(0, ExaktCompatability.EUpdateType.Stable, new CacheStorageFile(Path.Combine(folder, "e")));
                iAssetFeed = new AssetManagerFeed(0, new Cache(new CacheStorageFile(Path.Combine(folder, "c"))), new CacheStorageFile(Path.Combine(folder, "f")), folder);
                var recogniser = new RecogniserCyreTro(iExaktFeed, null, iAssetFeed, null, null, null, null, null);
                List = new CpDeviceRecogniserList(new IRecogniser[] { recogniser }, d => { lock (Added) Added.Add(d); }, d => { lock (Removed) Removed.Add(d); });
                WaitFor(() => Added.Count == 2);
            }

            public CpDeviceRecognisedCyreTro Player(string aUdn)
            {
                lock (Added) return (CpDeviceRecognisedCyreTro)Added.Single(d => d.Udn == aUdn);
            }

            public void Dispose()
            {
                List.Dispose();
                iExaktFeed.Dispose();
                iAssetFeed.Dispose();
            }
        }

        static string TempFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "konfig-devices-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static void WaitFor(Func<bool> aCondition)
        {
            for (int i = 0; i < 200 && !aCondition(); i++)
            {
                Thread.Sleep(50);
            }
            Assert.True(aCondition());
        }

        static string Text(JsonObject aJson, string aName)
        {
            return ((JsonValueString)aJson[aName]).Value;
        }

        [Fact]
        public void ListAnnouncesThePlayersReadySortedWithProductDetailsAndIgnoresTheOtherDevice()
        {
            using (var program = new Program())
            {
                Thread.Sleep(500);
                ICpDeviceRecognised[] players = program.Added.OrderBy(d => d).ToArray();
                Assert.Equal(new[] { kFallback, kLounge }, players.Select(d => d.Udn));

                // Main mode: room, name and image from the Product service; the hub's two speakers.
                JsonObject lounge = players[1].Json;
                Assert.Equal("Lounge", Text(lounge, "Room"));
                Assert.Equal("Studio Player", Text(lounge, "Name"));
                Assert.Equal("http://127.0.0.1/images/studio-player.png", Text(lounge, "ImageUri"));
                Assert.Equal("Main", Text(lounge, "Status"));
                Assert.Equal("Lounge:Studio Player", players[1].Fullname);
                Assert.False(((JsonValueBool)((JsonObject)lounge["Diagnostics"])["CdPlayerProblem"]).Value);
                ICpDeviceReprogrammable reprogrammable = program.Player(kLounge).Reprogrammable;
                Assert.Equal(CpDeviceReprogrammable.EStatus.eMain, reprogrammable.Status);
                Assert.Equal(new[] { "3101", "3102" }, reprogrammable.PcbNumberList);
                WaitFor(() => reprogrammable.ExaktDeviceList.Count() == 2);
                Assert.Equal("3", reprogrammable.ExaktLinkVersion);

                // Fallback mode: only reprogrammable, shown by its MAC address.
                JsonObject fallback = players[0].Json;
                Assert.Equal("00:26:0f:21:00:02", Text(fallback, "Room"));
                Assert.Equal("Reprogram", Text(fallback, "Name"));
                Assert.Equal("Fallback", Text(fallback, "Status"));
                Assert.Equal(CpDeviceReprogrammable.EStatus.eFallback, program.Player(kFallback).Reprogrammable.Status);
                Assert.Empty(program.Removed);
            }
        }

        [Fact]
        public void PlayerRemovedFromTheStandInLeavesTheList()
        {
            string folder = TempFolder();
            foreach (string file in Directory.GetFiles(CyreTro.Net.Device.SimulatedDevice.Folder, "*.xml"))
            {
                // The lounge player here also reports a CD player problem.
                File.WriteAllText(Path.Combine(folder, Path.GetFileName(file)), File.ReadAllText(file).Replace("attributes=\"Info", "attributes=\"CdPlayerProblem Info"));
            }
            Environment.SetEnvironmentVariable("KONFIG_DEVICES", folder);
            try
            {
                using (var program = new Program())
                {
                    JsonObject diagnostics = (JsonObject)program.Player(kLounge).Json["Diagnostics"];
                    Assert.Equal("ProxyCdPlayer-" + kLounge, Text(diagnostics, "Id"));
                    Assert.True(((JsonValueBool)diagnostics["CdPlayerProblem"]).Value);

                    File.Delete(Path.Combine(folder, "player-fallback.xml"));
                    program.List.Refresh();
                    WaitFor(() => program.Removed.Count == 1);
                    Assert.Equal(kFallback, program.Removed[0].Udn);
                    Assert.Equal(CpDeviceReprogrammable.EStatus.eOff, ((CpDeviceRecognisedCyreTro)program.Removed[0]).Reprogrammable.Status);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("KONFIG_DEVICES", null);
            }
        }

        [Fact]
        public void StandbyChangeOnTheDeviceReachesProxyProductEvent()
        {
            ICpDevice device = null;
            using (new CpDeviceListUpnpAll((l, d) => { if (d.Udn() == kLounge) device = d; }, (l, d) => { }))
            {
                WaitFor(() => device != null);
                var ready = new ManualResetEvent(false);
                var changed = new ManualResetEvent(false);
                using (var product = new ProxyProduct(new CpProxyAvCyretroOrgProduct1(device), p => ready.Set(), p => { }))
                {
                    Assert.True(ready.WaitOne(5000));
                    bool standby = product.Standby;
                    product.EventStandbyChanged += (s, e) => changed.Set();
                    var other = new CpProxyAvCyretroOrgProduct1(device);
                    other.SyncSetStandby(!standby);
                    Assert.True(changed.WaitOne(5000));
                    Assert.Equal(!standby, product.Standby);
                    other.SyncSetStandby(standby);
                }
            }
        }
    }
}
