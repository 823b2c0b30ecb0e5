/*
 * Presents one device from the hub's device list as a reprogrammable device, forwarding main,
 * fallback, coefficient and EQ uploads to the shared Exakt proxy by device id. Status and status
 * events come from the proxy's connection, so they are the same for every device built on that
 * proxy. Dispose detaches from the proxy's event.
 */
using System;
using System.Threading;

using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;

using CyreTro.Net.ControlPoint;

namespace Peldevio.Konfig
{
    public class ExaktReprogDevice : Peldevio.ossExaktReprog.IDevice, IDisposable
    {
        private readonly ProxyExakt iProxyExakt;
        private readonly bool iPersist;

        public ExaktReprogDevice(DeviceListV1.Device aDevice, ProxyExakt aProxyExakt, bool aPersist)
        {
            iProxyExakt = aProxyExakt;
            iPersist = aPersist;

            Info = aDevice;

            iProxyExakt.EventConnectionStatusChanged += StatusChanged;
        }

        public void Dispose()
        {
            iProxyExakt.EventConnectionStatusChanged -= StatusChanged;
        }

        public DeviceListV1.Device Info { get; private set; }

        public void ReprogramMain(Uri aUri)
        {
            iProxyExakt.SyncReprogram(Info.Id, aUri.AbsoluteUri);
        }
        
        public void ReprogramFallback(Uri aUri)
        {
            iProxyExakt.SyncReprogramFallback(Info.Id, aUri.AbsoluteUri);
        }

        public void ReprogramCoefficients(Uri aUri)
        {
            // Both trailing flags take iPersist, fixed when the device is created.
            iProxyExakt.SyncSet(Info.Id, 0, aUri.AbsoluteUri, iPersist, iPersist);
        }

        public void ReprogramEq(Uri aUri)
        {
            iProxyExakt.SyncSet(Info.Id, 1, aUri.AbsoluteUri, iPersist, iPersist);
        }

        public EDeviceStatus Status { get { return iProxyExakt.ConnectionStatus; } }

        public IDeviceSettings DeviceSettings
        {
            get
            {
                // Blocks the caller until either proxy callback sets the event, with no timeout.
                ManualResetEvent ev = new ManualResetEvent(false);
                string settings = String.Empty;
                iProxyExakt.DeviceSettings(Info.Id, (ProxyExakt p, string s) => { settings = s; ev.Set(); }, (ProxyExakt p) => ev.Set());
                ev.WaitOne();
                ev.Dispose();

                // The failure callback leaves settings empty, and an empty success result is
                // treated the same way.
                if (String.IsNullOrEmpty(settings))
                    throw new ProxyError();

                return new DeviceSettings(settings);
            }
        }

        public event EventHandler EventStatusChanged;

        private void StatusChanged(object sender, EventArgs e)
        {
            var handler = EventStatusChanged;

            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
