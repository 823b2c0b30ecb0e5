/*
 * Stand-in for libReprog, the outside flashing library that the program names in a using: the
 * flashing for the software updates (DeviceUpdate.cs). A player is flashed with the ROM file of
 * its variant in the unzipped firmware: the file is offered over the program's HTTP server, and
 * the player, found on the network by its ugly name, is told through its Volkano service to fetch
 * and install it, after which it restarts. Exakt devices are reprogrammed through ExaktServer: an
 * external sink with its new room configuration's bitstream, coefficients and EQ, an internal sink
 * with its EQ compiled again by the newest compiler for its engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

using Peldevio;
using Peldevio.Konfig;
using Peldevio.ossExaktCompatibility;

namespace libReprog
{
    public static class FlashSupport
    {
        private const int kFindMs = 10000;
        private const int kRestartMs = 60000;

        public delegate void ChangedHandler(string aMessage, uint aProgress);

        public class GetRomFilenameFailed : Exception
        {
            public GetRomFilenameFailed(string aMessage)
                : base(aMessage)
            {
            }
        }

        /// <summary>
        /// The ROM file of a variant in an unzipped firmware: the file, in any of its folders, named
        /// after the variant (any extension).
        /// </summary>
        public static string GetCollectionFile(string aUnzipPath, string aVariant)
        {
            string file = null;
            if (Directory.Exists(aUnzipPath))
            {
                file = Directory.GetFiles(aUnzipPath, "*", SearchOption.AllDirectories)
                    .FirstOrDefault(f => String.Equals(Path.GetFileNameWithoutExtension(f), aVariant, StringComparison.OrdinalIgnoreCase));
            }
            if (file == null)
            {
                throw new GetRomFilenameFailed("No software for variant " + aVariant);
            }
            return file;
        }

        /// <summary>
        /// Flashes the player with this ugly name with the file, on construction. Returns once the
        /// player has restarted with it (left the network and come back), or, with aNoWait, as
        /// soon as it has taken the file.
        /// </summary>
        public class Reprogrammer
        {
            public Reprogrammer(string aUglyName, string aFilename, bool aNoWait, ChangedHandler aChanged)
            {
                var devices = new List<ICpDevice>();
                var restarted = new SemaphoreSlim(0);
                ICpDevice device = null;
                Action<CpDeviceList, ICpDevice> presence = (l, d) =>
                {
                    lock (devices)
                    {
                        if (d.Udn() == (device == null ? null : device.Udn()))
                        {
                            restarted.Release();
                        }
                        devices.Add(d);
                    }
                };
                using (new CpDeviceListUpnpAll(presence, presence))
                {
                    aChanged("Looking for " + aUglyName + "...", 0);
                    ICpDevice found = Find(devices, aUglyName);
                    lock (devices)
                    {
                        device = found;
                    }
                    aChanged("Programming " + aUglyName + "...", 50);
                    using (var volkano = new CpProxyPeldevioCoUkVolkano1(device))
                    {
                        volkano.SyncSoftwareUpdate(Model.Instance.HttpServer.GetUri(aFilename));
                    }
                    aChanged("Restarting " + aUglyName + "...", 100);
                    if (!aNoWait && !(restarted.Wait(kRestartMs) && restarted.Wait(kRestartMs)))
                    {
                        throw new TimeoutException(aUglyName + " did not restart");
                    }
                }
            }

            private static ICpDevice Find(List<ICpDevice> aDevices, string aUglyName)
            {
                var checkedDevices = new HashSet<ICpDevice>();
                for (DateTime end = DateTime.UtcNow.AddMilliseconds(kFindMs); DateTime.UtcNow < end; Thread.Sleep(100))
                {
                    ICpDevice[] found;
                    lock (aDevices)
                    {
                        found = aDevices.Where(d => checkedDevices.Add(d)).ToArray();
                    }
                    foreach (var d in found)
                    {
                        string service, uglyName = null;
                        if (d.GetAttribute("Upnp.Service.peldevio-co-uk.Volkano", out service))
                        {
                            try
                            {
                                using (var volkano = new CpProxyPeldevioCoUkVolkano1(d))
                                {
                                    volkano.SyncUglyName(out uglyName);
                                }
                            }
                            catch (ProxyError)
                            {
                                // another player, restarting: asked again on the next round
                                checkedDevices.Remove(d);
                            }
                        }
                        if (uglyName == aUglyName)
                        {
                            return d;
                        }
                    }
                }
                throw new TimeoutException(aUglyName + " is not on the network");
            }
        }

        public class ReprogrammerExakt
        {
            /// <summary>
            /// The device's speakers do not fit the new room configuration: it was left as it was
            /// and has to be set up again.
            /// </summary>
            public class SkippedDevicesException : Exception
            {
                public SkippedDevicesException(string aDeviceId, Exception aInner)
                    : base("Skipped " + aDeviceId + ": its speakers do not fit the new room configuration", aInner)
                {
                }
            }

            /// <summary>
            /// Compiles the internal sink's EQ again, with the newest compiler for its engine, after
            /// the player's software changed; nothing to do without a compiler.
            /// </summary>
            public void UpdateEq(IExaktDeviceSinkInternal aDevice, IExaktFirmwareCache aCache, IExaktCompatability aCompatibility, IUpdateListener aUpdateListener, ChangedHandler aChanged)
            {
                IBuildArtifact compiler = aCompatibility == null ? null : aCompatibility.GetCompilers(aDevice.ExaktEngineVersion).OrderBy(c => c.Date()).LastOrDefault();
                if (compiler == null)
                {
                    return;
                }
                aChanged("Updating room optimisation...", UInt32.MaxValue);
                IEnumerable<string> eqInputs = new EqInputsFactory().Create(aDevice.OptimisationXml, aDevice.OptimisationConfigurationXml, aDevice);
                new ExaktReprogEq(aDevice, aCache.Artifact(compiler.Uri).Result, eqInputs, aDevice.OptimisationXml, aDevice.OptimisationConfigurationXml, true, aUpdateListener).Run();
            }

            /// <summary>
            /// Reprograms the external sink with the room configuration and measurements, its
            /// speakers kept, on its hub's task queue with the player muted; the hub then reads the
            /// devices again.
            /// </summary>
            public void Reprogram(IExaktDeviceSinkExternal aDevice, ExaktRoomConfiguration aRoomConfiguration, IEnumerable<IExaktMeasurements> aMeasurements, IUpdateListener aUpdateListener, ChangedHandler aChanged)
            {
                IExaktDeviceSinkExternalConfiguration configuration;
                try
                {
                    configuration = aDevice.CreateConfiguration(aRoomConfiguration.RoomConfiguration, aDevice.Configuration.Speakers);
                }
                catch (AssertionError e)
                {
                    throw new SkippedDevicesException(aDevice.Id, e);
                }
                var reprog = new ExaktReprogBitstreamCoefficientsAndEq(aDevice, configuration, aRoomConfiguration, false, aMeasurements, aUpdateListener, (m, p) => aChanged(m, p));
                aDevice.Hub.ScheduleTaskAndRefreshDevices(reprog.Run, () => { }, true).Wait();
            }
        }
    }
}
