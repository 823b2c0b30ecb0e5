/*
 * Mirrors a player's Exakt service: the Exakt devices attached to it (DeviceList, parsed), the
 * ExaktLink version and the connection status, each kept from the service's events with an event
 * for the list and the status. DeviceSettings reads one device's settings XML, or those of several
 * devices at once; the Sync actions hand a device a file to reprogram its bitstream or fallback, or
 * to set a bank (0 coefficients, 1 EQ), and throw ProxyError when the device refuses (801: busy).
 * The constructor reports readiness through aReadyOk when the initial event arrives, or through
 * aReadyError if setup throws.
 */
using System;
using System.Collections.Generic;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;

namespace Peldevio.Konfig
{
    public class ProxyExakt : Proxy<ICpProxyAvCyretroOrgExakt2>
    {
        private DeviceListV1 iDeviceList;
        private string iExaktLinkVersion;
        private EDeviceStatus iConnectionStatus;

        public ProxyExakt(ICpProxyAvCyretroOrgExakt2 aProxy, Action<ProxyExakt> aReadyOk, Action<ProxyExakt> aReadyError)
            : base(aProxy)
        {
            iDeviceList = new DeviceListV1 { Devices = new List<DeviceListV1.Device>() };
            iExaktLinkVersion = String.Empty;
            iConnectionStatus = EDeviceStatus.eReady;

            try
            {
                iProxy.SetPropertyInitialEvent(() =>
                {
                    ProxyHelper.InvokeOnThread(() =>
                    {
                        aReadyOk(this);
                    });
                });

                iProxy.SetPropertyDeviceListChanged(DeviceListChanged);
                iProxy.SetPropertyConnectionStatusChanged(ConnectionStatusChanged);
                iProxy.SetPropertyVersionChanged(VersionChanged);
                iProxy.Subscribe();
            }
            catch (Exception)
            {
                ProxyHelper.InvokeOnThread(() =>
                {
                    aReadyError(this);
                });
            }
        }

        public DeviceListV1 DeviceList { get { return iDeviceList; } }
        public string ExaktLinkVersion { get { return iExaktLinkVersion; } }
        public EDeviceStatus ConnectionStatus { get { return iConnectionStatus; } }

        public event EventHandler EventDeviceListChanged;
        public event EventHandler EventConnectionStatusChanged;

        public void DeviceSettings(string aDeviceId, Action<ProxyExakt, string> aOk, Action<ProxyExakt> aError)
        {
            string settings = null;
            ProxyHelper.AsyncInvoke(
                    (CpProxy.CallbackAsyncComplete c) => iProxy.BeginDeviceSettings(aDeviceId, c),
                    (IntPtr h) => iProxy.EndDeviceSettings(h, out settings),
                    () => aOk(this, settings),
                    () => aError(this));
        }

        /// <summary>
        /// Calls aOk once every device has answered, with the settings of those that could be
        /// read, by device id; one that failed is left out.
        /// </summary>
        public void DeviceSettings(string[] aDeviceIds, Action<ProxyExakt, Dictionary<string, string>> aOk)
        {
            var settings = new Dictionary<string, string>();
            if (aDeviceIds.Length == 0)
            {
                aOk(this, settings);
                return;
            }

            var notifier = new CountdownNotifier((uint)aDeviceIds.Length, () => aOk(this, settings));
            foreach (string id in aDeviceIds)
            {
                DeviceSettings(id, (p, s) =>
                {
                    lock (settings)
                    {
                        settings[id] = s;
                    }
                    notifier.Release();
                }, p => notifier.Release());
            }
        }

        public void SyncReprogram(string aDeviceId, string aUri)
        {
            iProxy.SyncReprogram(aDeviceId, aUri);
        }

        public void SyncReprogramFallback(string aDeviceId, string aUri)
        {
            iProxy.SyncReprogramFallback(aDeviceId, aUri);
        }

        public void SyncSet(string aDeviceId, uint aBankId, string aUri, bool aMute, bool aPersist)
        {
            iProxy.SyncSet(aDeviceId, aBankId, aUri, aMute, aPersist);
        }

        private void DeviceListChanged()
        {
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    DeviceListV1 list = Serialiser.Deserialise<DeviceListV1>(iProxy.PropertyDeviceList());
                    if (list.Devices == null)
                    {
                        list.Devices = new List<DeviceListV1.Device>();
                    }
                    iDeviceList = list;
                }

                var ev = EventDeviceListChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void ConnectionStatusChanged()
        {
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    // "Error" means the last programming failed; the device is ready again.
                    switch (iProxy.PropertyConnectionStatus())
                    {
                        case "Busy":
                            iConnectionStatus = EDeviceStatus.eBusy;
                            break;
                        case "Error":
                            iConnectionStatus = EDeviceStatus.eReadyError;
                            break;
                        default:
                            iConnectionStatus = EDeviceStatus.eReady;
                            break;
                    }
                }

                var ev = EventConnectionStatusChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }

        private void VersionChanged()
        {
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (!IsDisposed)
                    {
                        iExaktLinkVersion = iProxy.PropertyVersion();
                    }
                }
            });
        }
    }
}
