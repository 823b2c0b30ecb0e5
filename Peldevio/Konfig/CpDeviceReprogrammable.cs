/*
 * A player that can be reprogrammed, followed across its modes: seen in main mode, in fallback mode,
 * or off the network (while it restarts during an update). There is one for each player (by UDN)
 * for the whole run, so an update that holds it sees the player go and come back: each recognition
 * of the player hands it the player model (CpDeviceMain or CpDeviceFallback) once that is ready,
 * and takes it back when the player leaves the network. While the player is off, its identity is
 * that of the model last seen. Changed is raised when the mode changes and when the room, name or
 * image changes; ExaktDeviceListChanged when the model or its Exakt devices change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class CpDeviceReprogrammable : ICpDeviceReprogrammable
    {
        public enum EStatus
        {
            eOff,
            eMain,
            eFallback
        }

        private static readonly Dictionary<string, CpDeviceReprogrammable> sDevices = new Dictionary<string, CpDeviceReprogrammable>();

        /// <summary>
        /// The player with this UDN, created the first time it is asked for.
        /// </summary>
        public static CpDeviceReprogrammable Get(string aUdn)
        {
            lock (sDevices)
            {
                CpDeviceReprogrammable device;
                if (!sDevices.TryGetValue(aUdn, out device))
                {
                    device = new CpDeviceReprogrammable(aUdn);
                    sDevices.Add(aUdn, device);
                }
                return device;
            }
        }

        private readonly object iLock;
        private readonly object iUpdateLock;
        private readonly string iUdn;
        private CpDeviceVolkano iDevice;
        private CpDeviceVolkano iLast;

        private CpDeviceReprogrammable(string aUdn)
        {
            iLock = new object();
            iUpdateLock = new object();
            iUdn = aUdn;
        }

        /// <summary>
        /// The player is on the network as aDevice, which is ready.
        /// </summary>
        public void Seen(CpDeviceVolkano aDevice)
        {
            SetDevice(null, aDevice);
        }

        /// <summary>
        /// The player, seen as aDevice, has left the network; a model seen since then stays.
        /// </summary>
        public void Lost(CpDeviceVolkano aDevice)
        {
            SetDevice(aDevice, null);
        }

        private void SetDevice(CpDeviceVolkano aLost, CpDeviceVolkano aTo)
        {
            lock (iLock)
            {
                if (aTo == null ? iDevice != aLost : iDevice == aTo)
                {
                    return;
                }

                var from = iDevice as CpDeviceMain;
                if (from != null)
                {
                    from.Changed -= DeviceChanged;
                    from.ExaktDeviceListChanged -= DeviceExaktDeviceListChanged;
                }

                var to = aTo as CpDeviceMain;
                if (to != null)
                {
                    to.Changed += DeviceChanged;
                    to.ExaktDeviceListChanged += DeviceExaktDeviceListChanged;
                }

                iDevice = aTo;
                iLast = aTo ?? iLast;
                Monitor.PulseAll(iLock);
            }

            DeviceChanged(this, EventArgs.Empty);
            DeviceExaktDeviceListChanged(this, EventArgs.Empty);
        }

        public string Udn { get { return iUdn; } }
        public string MacAddress { get { return Last.MacAddress; } }
        public string Room { get { return Last.Room; } }
        public string Fullname { get { return Last.Fullname; } }
        public IEnumerable<string> PcbNumberList { get { return Last.PcbNumberList; } }
        public string SoftwareVersion { get { return Last.SoftwareVersion; } }
        public string ProductId { get { return Last.ProductId; } }
        public string UglyName { get { return Last.UglyName; } }

        /// <summary>
        /// Those of the player in main mode; none otherwise.
        /// </summary>
        public IEnumerable<IExaktDevice> ExaktDeviceList
        {
            get
            {
                var main = Main;
                return main == null ? new IExaktDevice[0] : main.ExaktDeviceList;
            }
        }

        /// <summary>
        /// Empty unless the player is in main mode with Exakt.
        /// </summary>
        public string ExaktLinkVersion
        {
            get
            {
                var main = Main;
                return main == null || main.Hub == null ? String.Empty : main.ExaktLinkVersion;
            }
        }

        public EStatus Status
        {
            get
            {
                lock (iLock)
                {
                    return iDevice == null ? EStatus.eOff : iDevice is CpDeviceMain ? EStatus.eMain : EStatus.eFallback;
                }
            }
        }

        public uint PrivacyAgreedVersion
        {
            get
            {
                var main = Main;
                return main == null ? 0 : main.PrivacyAgreedVersion;
            }
        }

        /// <summary>
        /// Fails at once unless the player is in main mode.
        /// </summary>
        public void SetPrivacyDetails(string aPrivacyDetails, Action aOk, Action aError)
        {
            var main = Main;
            if (main == null)
            {
                aError();
                return;
            }
            main.SetPrivacyDetails(aPrivacyDetails, aOk, aError);
        }

        /// <summary>
        /// The last model's JSON with the Status: "Main", "Fallback" or "Off".
        /// </summary>
        public JsonObject Json
        {
            get
            {
                var json = Last.Json;
                json.Add("Status", new JsonValueString(Status.ToString().Substring(1)));
                return json;
            }
        }

        public object UpdateLock { get { return iUpdateLock; } }

        /// <summary>
        /// Returns once the player is in main mode, or after aMilliseconds.
        /// </summary>
        public void WaitForMain(int aMilliseconds)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(aMilliseconds);
            lock (iLock)
            {
                while (!(iDevice is CpDeviceMain))
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        return;
                    }
                    Monitor.Wait(iLock, left);
                }
            }
        }

        public event EventHandler<EventArgs> Changed;
        public event EventHandler<EventArgs> ExaktDeviceListChanged;

        private CpDeviceVolkano Last { get { lock (iLock) { return iLast; } } }
        private CpDeviceMain Main { get { lock (iLock) { return iDevice as CpDeviceMain; } } }

        private void DeviceChanged(object sender, EventArgs e)
        {
            var ev = Changed;
            if (ev != null)
            {
                ev(this, EventArgs.Empty);
            }
        }

        private void DeviceExaktDeviceListChanged(object sender, EventArgs e)
        {
            var ev = ExaktDeviceListChanged;
            if (ev != null)
            {
                ev(this, EventArgs.Empty);
            }
        }
    }
}
