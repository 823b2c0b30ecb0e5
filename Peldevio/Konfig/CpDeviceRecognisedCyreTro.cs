/*
 * A player the program handles, from its recognition until it leaves the network: the object behind
 * its entry in the device list and the model its screens are made from. It reads the boot mode from
 * the player's Volkano service and follows the player as a CpDeviceMain (main mode) or
 * CpDeviceFallback (fallback mode, only reprogrammable), reporting itself ready or failed once that
 * model does. When ready, the model goes to the player's CpDeviceReprogrammable, which an update
 * keeps across the player's restarts. The feeds, caches, settings managers, update listener,
 * preferences and connectivity check are kept for the screens' models (Exakt setup, optimisation,
 * updates). Sorting is by room, then name.
 */
using System;
using System.Linq;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class CpDeviceRecognisedCyreTro : ICpDeviceRecognised
    {
        /// <summary>
        /// A Product attribute of a player that reports a problem with the CD player it drives.
        /// </summary>
        public const string kAttributeCdPlayerProblem = "CdPlayerProblem";

        private readonly object iLock;
        private readonly string iUdn;
        private readonly string iPresentationUri;
        private readonly CpDeviceReprogrammable iReprogrammable;

        private readonly ExaktCompatabilityFeed iExaktCompatibilityFeed;
        private readonly IExaktFirmwareCache iCache;
        private readonly AssetManagerFeed iAssetManagerFeed;
        private readonly IExaktOptimisationSettingsManager iSettingsManager;
        private readonly IExaktOptimisationUiSettingsManager iUiSettingsManager;
        private readonly IUpdateListener iUpdateListener;
        private readonly INcsi iNcsi;

        private CpDeviceVolkano iDevice;
        /// <summary>
        /// Set when ready or failed has been passed on: the model reports once, and not after
        /// Dispose.
        /// </summary>
        private bool iReported;
        private bool iDisposed;

        public CpDeviceRecognisedCyreTro(ICpDevice aDevice, Action<ICpDeviceRecognised> aRecognisedOk, Action<ICpDeviceRecognised> aRecognisedError, ExaktCompatabilityFeed aExaktCompatibilityFeed, IExaktFirmwareCache aCache, AssetManagerFeed aAssetManagerFeed, IExaktOptimisationSettingsManager aSettingsManager, IExaktOptimisationUiSettingsManager aUiSettingsManager, IUpdateListener aUpdateListener, Preferences aPreferences, INcsi aNcsi)
        {
            iLock = new object();
            iUdn = aDevice.Udn();
            if (!aDevice.GetAttribute("Upnp.PresentationUrl", out iPresentationUri))
            {
                iPresentationUri = String.Empty;
            }
            iReprogrammable = CpDeviceReprogrammable.Get(iUdn);

            iExaktCompatibilityFeed = aExaktCompatibilityFeed;
            iCache = aCache;
            iAssetManagerFeed = aAssetManagerFeed;
            iSettingsManager = aSettingsManager;
            iUiSettingsManager = aUiSettingsManager;
            iUpdateListener = aUpdateListener;
            iNcsi = aNcsi;

            Action<CpDeviceVolkano> readyOk = d =>
            {
                if (Report())
                {
                    iReprogrammable.Seen(d);
                    aRecognisedOk(this);
                }
            };
            Action<CpDeviceVolkano> readyError = d =>
            {
                if (Report())
                {
                    aRecognisedError(this);
                }
            };

            // The Volkano service is read twice: here for the boot mode, then by the model.
            new ProxyVolkano(new CpProxyPeldevioCoUkVolkano1(aDevice), v =>
            {
                v.Dispose();
                lock (iLock)
                {
                    if (iDisposed)
                    {
                        return;
                    }

                    if (v.BootMode == ProxyVolkano.kBootModeFallback)
                    {
                        iDevice = new CpDeviceFallback(aDevice, readyOk, readyError);
                    }
                    else
                    {
                        var main = new CpDeviceMain(aDevice, readyOk, readyError, aExaktCompatibilityFeed, aAssetManagerFeed);
                        main.Changed += DeviceChanged;
                        iDevice = main;
                    }
                }
            }, v =>
            {
                v.Dispose();
                readyError(null);
            });
        }

        public void Dispose()
        {
            CpDeviceVolkano device;
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }
                iDisposed = true;
                device = iDevice;
            }

            if (device != null)
            {
                iReprogrammable.Lost(device);
                device.Dispose();
            }
        }

        public string Udn { get { return iUdn; } }
        public ERecognisedType Type { get { return ERecognisedType.eDs; } }
        public string PresentationUri { get { return iPresentationUri; } }

        /// <summary>
        /// The player model, CpDeviceMain or CpDeviceFallback; null until the boot mode is known.
        /// </summary>
        public CpDeviceVolkano Device { get { lock (iLock) { return iDevice; } } }

        /// <summary>
        /// The player across its restarts, for its updates.
        /// </summary>
        public ICpDeviceReprogrammable Reprogrammable { get { return iReprogrammable; } }

        /// <summary>
        /// The Exakt hub of a player in main mode with Exakt devices, for its setup and
        /// optimisation; null otherwise.
        /// </summary>
        public IExaktHub Hub
        {
            get
            {
                var main = Device as CpDeviceMain;
                return main == null ? null : main.Hub;
            }
        }

        /// <summary>
        /// A new Exakt setup of the hub, for the setup screen; null without a hub.
        /// </summary>
        public IExaktSetup CreateExaktSetup()
        {
            IExaktHub hub = Hub;
            return hub == null ? null : new ExaktSetup(hub, iExaktCompatibilityFeed, iCache, iAssetManagerFeed, iUpdateListener, iNcsi);
        }

        /// <summary>
        /// A new optimiser of the player's Exakt speakers, for the optimisation screen; null without a hub.
        /// </summary>
        public IExaktOptimiser CreateExaktOptimiser()
        {
            IExaktHub hub = Hub;
            return hub == null ? null : new ExaktOptimiser(hub, iExaktCompatibilityFeed, iCache, iAssetManagerFeed, iSettingsManager, iUiSettingsManager, iUpdateListener, iNcsi);
        }

        /// <summary>
        /// A new follower of the player's software updates, for the update screen.
        /// </summary>
        internal CpDeviceUpdate CreateUpdate(VersionInfoReader aVersionInfoReader, IFirmwareCache aFirmwareCache, ICache aCache)
        {
            return new CpDeviceUpdate(iReprogrammable, aVersionInfoReader, iExaktCompatibilityFeed, iAssetManagerFeed, aFirmwareCache, iCache, aCache, iUpdateListener);
        }

        public CpDeviceDiagnosticsItem Diagnostics
        {
            get
            {
                var main = Device as CpDeviceMain;
                bool problem = main != null && main.Attributes.Split(' ').Contains(kAttributeCdPlayerProblem);
                return new CpDeviceDiagnosticsProxyCdPlayer(new CpDeviceDiagnostics(iUdn, problem));
            }
        }

        public string Fullname { get { return Device.Fullname; } }

        /// <summary>
        /// The model's JSON with its Status ("Main" or "Fallback"), PresentationUri and the
        /// Diagnostics item.
        /// </summary>
        public JsonObject Json
        {
            get
            {
                CpDeviceVolkano device = Device;
                JsonObject json = device.Json;
                json.Add("Status", new JsonValueString(device is CpDeviceMain ? "Main" : "Fallback"));
                json.Add("PresentationUri", new JsonValueString(iPresentationUri));
                json.Add("Diagnostics", Diagnostics.Json);
                return json;
            }
        }

        public event EventHandler<EventArgs> Changed;

        public int CompareTo(ICpDeviceRecognised aOther)
        {
            int result = String.Compare(Fullname, aOther.Fullname, StringComparison.CurrentCultureIgnoreCase);
            return result != 0 ? result : String.CompareOrdinal(Udn, aOther.Udn);
        }

        private bool Report()
        {
            lock (iLock)
            {
                bool report = !iReported && !iDisposed;
                iReported = true;
                return report;
            }
        }

        private void DeviceChanged(object sender, EventArgs e)
        {
            var ev = Changed;
            if (ev != null)
            {
                ev(this, EventArgs.Empty);
            }
        }
    }
}
