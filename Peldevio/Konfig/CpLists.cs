/*
 * Discovers every UPnP device, turns the ones a recogniser accepts into display devices, and
 * prepares each one asynchronously through a chain of service proxies. CpDeviceRecogniserList
 * gives each discovered device to its recognisers in order and passes the base list's ready and
 * error callbacks into the device that is created. CpDeviceMain reads the Volkano details, then
 * subscribes to the product service, then optionally to the privacy service, then optionally
 * creates a hub, and it reports ready only at the end of that chain. CpDeviceFallback stops after
 * the Volkano details and returns fixed display values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Net.Core;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class CpDeviceRecogniserList : DeviceList<ICpDeviceRecognised>
    {
        /// <summary>
        /// The recognisers are tried in list order, so the order decides which one claims a device
        /// that more than one could accept.
        /// </summary>
        readonly IList<IRecogniser> iRecognisers;

        public CpDeviceRecogniserList(IList<IRecogniser> aRecognisers, Action<ICpDeviceRecognised> aAdded, Action<ICpDeviceRecognised> aRemoved)
            : base(aAdded, aRemoved)
        {
            iRecognisers = aRecognisers;
            // The lambdas drop the list argument and forward only the device to the base
            // bookkeeping. The field is set here because the base constructor runs first and does
            // not know which control-point list to build.
            iDeviceList = new CpDeviceListUpnpAll((l, d) => CpDeviceAdded(d), (l, d) => CpDeviceRemoved(d));
        }

        /// <summary>
        /// Returns the first non-null result, or null when no recogniser accepts the device, and
        /// the base list then logs it as ignored. A returned device stays pending until it calls
        /// DeviceReadyOk or DeviceReadyError.
        /// </summary>
        protected override ICpDeviceRecognised CreateDevice(ICpDevice aCpDevice)
        {
            foreach (IRecogniser recogniser in iRecognisers)
            {
                ICpDeviceRecognised device = recogniser.Recognise(aCpDevice, DeviceReadyOk, DeviceReadyError);
                if (device != null)
                {
                    return device;
                }
            }
            return null;
        }
    }

    public class CpDeviceMain : CpDeviceVolkano
    {
        /// <summary>
        /// Guards the proxies, the hub, the device list and iReadyOk, which proxy callbacks and
        /// outside callers both touch.
        /// </summary>
        readonly object iLock;

        ProxyProduct iProxyProduct;
        ProxyPrivacy iProxyPrivacy;

        IExaktHub iHub;
        IEnumerable<IExaktDevice> iExaktDeviceList;
        /// <summary>
        /// Used only on the hub path. It is cleared on the first devices-changed event so that
        /// ready fires once there, while the other path calls aReadyOk directly.
        /// </summary>
        Action<CpDeviceVolkano> iReadyOk;

        public CpDeviceMain(ICpDevice aDevice, Action<CpDeviceVolkano> aReadyOk, Action<CpDeviceVolkano> aReadyError, ExaktCompatabilityFeed aExaktCompatibilityFeed, AssetManagerFeed aAssetManagerFeed)
            : base(aDevice)
        {
            iLock = new object();

            iExaktDeviceList = new IExaktDevice[0];
            iReadyOk = aReadyOk;

            // Last step of the chain. Attributes are split on spaces and matched as whole tokens,
            // so "Info Exakt" creates a hub but "ExaktX" does not. With a hub, readiness waits for
            // its first devices-changed event; without one, the device is ready at once.
            Action<ProxyPrivacy> proxyPrivacyReady = p =>
            {
                try
                {
                    if (iProxyProduct.Attributes.Split(' ').Contains("Exakt"))
                    {
                        iHub = new ExaktHub(aDevice.Udn(), iProxyProduct, new ExaktHubFactory(aDevice), aExaktCompatibilityFeed, aAssetManagerFeed, h => { });
                        iHub.EventDevicesChanged += HandleExaktDeviceListChanged;
                    }
                    else
                    {
                        aReadyOk(this);
                    }
                }
                catch (Exception)
                {
                    aReadyError(this);
                }
            };

            Action<ProxyProduct> proxyProductReady = p =>
            {
                try
                {
                    // Second step. The privacy proxy is created only when the attribute token is
                    // present. Otherwise null is recorded and the last step runs straight away, so
                    // PrivacyAgreedVersion reports 0.
                    if (iProxyProduct.Attributes.Split(' ').Contains("peldevio.co.uk:Privacy"))
                    {
                        iProxyPrivacy = new ProxyPrivacy(new CpProxyPeldevioCoUkPrivacy1(aDevice), proxyPrivacyReady, pv => aReadyError(this));
                    }
                    else
                    {
                        iProxyPrivacy = null;
                        proxyPrivacyReady(null);
                    }
                }
                catch (Exception)
                {
                    aReadyError(this);
                }
            };

            // First step of the chain, and the constructor returns before any of it runs. Each
            // step's ready callback starts the next one. The Volkano proxy is disposed right after
            // SetVolkano, so only what that call keeps is left.
            new ProxyVolkano(new CpProxyPeldevioCoUkVolkano1(aDevice), vol =>
            {
                try
                {
                    SetVolkano(vol);
                    vol.Dispose();
                    iProxyProduct = new ProxyProduct(new CpProxyAvCyretroOrgProduct1(aDevice), proxyProductReady, p => aReadyError(this));
                    // Room, name and image changes all end up as the single Changed event.
                    iProxyProduct.EventProductRoomChanged += ProductRoomChanged;
                    iProxyProduct.EventProductNameChanged += ProductNameChanged;
                    iProxyProduct.EventProductImageUriChanged += ProductImageUriChanged;
                }
                catch (Exception)
                {
                    aReadyError(this);
                }
            }, vol =>
            {
                aReadyError(this);
                vol.Dispose();
            });
        }

        /// <summary>
        /// References are read under the lock and disposed outside it, so iLock is not held while
        /// the proxies and the hub shut down. Each one is null-checked because disposal can come
        /// before the chain has created it.
        /// </summary>
        public override void Dispose()
        {
            ProxyProduct pr = null;
            ProxyPrivacy pp = null;
            IExaktHub hub = null;

            lock (iLock)
            {
                hub = iHub;
                pr = iProxyProduct;
                pp = iProxyPrivacy;
            }

            if (pr != null)
            {
                pr.Dispose();
            }

            if (pp != null)
            {
                pp.Dispose();
            }

            if (hub != null)
            {
                hub.Dispose();
            }

            base.Dispose();
        }

        public override string Room
        {
            get
            {
                lock (iLock)
                {
                    return iProxyProduct.ProductRoom;
                }
            }
        }

        public override string Name
        {
            get
            {
                lock (iLock)
                {
                    return iProxyProduct.ProductName;
                }
            }
        }

        public override string ImageUri
        {
            get
            {
                lock (iLock)
                {
                    return iProxyProduct.ProductImageUri;
                }
            }
        }

        /// <summary>
        /// Null unless the product has the Exakt attribute.
        /// </summary>
        public IExaktHub Hub
        {
            get
            {
                lock (iLock)
                {
                    return iHub;
                }
            }
        }

        public string Attributes
        {
            get
            {
                lock (iLock)
                {
                    return iProxyProduct.Attributes;
                }
            }
        }

        public IEnumerable<IExaktDevice> ExaktDeviceList
        {
            get
            {
                lock (iLock)
                {
                    return iExaktDeviceList;
                }
            }
        }

        public string ExaktLinkVersion
        {
            get
            {
                lock (iLock)
                {
                    return iHub.ExaktLinkVersion;
                }
            }
        }

        /// <summary>
        /// Returns 0 when the device has no privacy service.
        /// </summary>
        public uint PrivacyAgreedVersion
        {
            get
            {
                lock (iLock)
                {
                    return iProxyPrivacy == null ? 0 : iProxyPrivacy.PolicyAgreed;
                }
            }
        }

        public void SetPrivacyDetails(string aPrivacyDetails, Action aOk, Action aError)
        {
            lock (iLock)
            {
                // A device without the privacy service cannot take the details.
                if (iProxyPrivacy == null)
                {
                    aError();
                    return;
                }
                iProxyPrivacy.SetPolicyDetails(aPrivacyDetails, p => aOk(), p => aError());
            }
        }

        /// <summary>
        /// Raised without detail for any room, name or image change, so listeners read the
        /// properties again.
        /// </summary>
        public event EventHandler<EventArgs> Changed;
        public event EventHandler<EventArgs> ExaktDeviceListChanged;

        void ProductRoomChanged(object sender, EventArgs e)
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        void ProductNameChanged(object sender, EventArgs e)
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        void ProductImageUriChanged(object sender, EventArgs e)
        {
            if (Changed != null)
            {
                Changed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The first call also completes readiness. iReadyOk is swapped to null under the lock so
        /// that only one call gets it, and the callback then runs outside the lock, before
        /// listeners hear of the list change.
        /// </summary>
        private void HandleExaktDeviceListChanged(object sender, EventArgs e)
        {
            Action<CpDeviceVolkano> readyOk = null;
            lock (iLock)
            {
                iExaktDeviceList = iHub.Devices;
                readyOk = iReadyOk;
                iReadyOk = null;
            }

            if (readyOk != null)
            {
                readyOk(this);
            }

            if (ExaktDeviceListChanged != null)
            {
                ExaktDeviceListChanged(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// Becomes ready as soon as the Volkano details arrive. It uses no product service, so Room
    /// comes from MacAddress and Name and ImageUri are fixed.
    /// </summary>
    public class CpDeviceFallback : CpDeviceVolkano
    {
        public CpDeviceFallback(ICpDevice aDevice, Action<CpDeviceVolkano> aReadyOk, Action<CpDeviceVolkano> aReadyError)
            : base(aDevice)
        {
            new ProxyVolkano(new CpProxyPeldevioCoUkVolkano1(aDevice), v =>
            {
                SetVolkano(v);
                v.Dispose();
                aReadyOk(this);
            },
            v =>
            {
                v.Dispose();
                aReadyError(this);
            });
        }

        public override string Room
        {
            get
            {
                return MacAddress; // Display the MAC address instead of a room.
            }
        }

        public override string Name
        {
            get
            {
                return "Reprogram"; // Display this description instead of the product name.
            }
        }

        public override string ImageUri
        {
            get
            {
                return "images/FallbackIcon.png";
            }
        }
    }
}
