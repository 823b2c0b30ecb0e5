/*
 * The program's main page, shown in the main window's browser: the recognised players in their
 * sort order, kept up to date as they come, change and go, and the one the user selects (kept in
 * the SelectedProductUdn preference), whose screens the other pages show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class MainPage : Page
    {
        private readonly object iLock;
        private readonly Preferences iPreferences;
        private readonly List<ICpDeviceRecognised> iDevices;

        public MainPage(string aViewFolder, Preferences aPreferences)
            : base("main", aViewFolder)
        {
            iLock = new object();
            iPreferences = aPreferences;
            iDevices = new List<ICpDeviceRecognised>();
        }

        public event EventHandler<EventArgs> EventSelectedChanged;

        // The selected player, when it is on the network.
        public ICpDeviceRecognised Selected
        {
            get
            {
                lock (iLock)
                {
                    return iDevices.FirstOrDefault(d => d.Udn == iPreferences.SelectedProductUdn);
                }
            }
        }

        public void Added(ICpDeviceRecognised aDevice)
        {
            lock (iLock)
            {
                iDevices.Add(aDevice);
            }
            aDevice.Changed += DeviceChanged;
            DevicesChanged(aDevice.Udn);
        }

        public void Removed(ICpDeviceRecognised aDevice)
        {
            aDevice.Changed -= DeviceChanged;
            lock (iLock)
            {
                iDevices.Remove(aDevice);
            }
            DevicesChanged(aDevice.Udn);
        }

        // Each state is sent under the lock (Send only queues), so no older one arrives last.
        public override void OnActivated(Session aSession)
        {
            lock (iLock)
            {
                aSession.Send("Devices", Json());
            }
            aSession.Send("Selected", iPreferences.SelectedProductUdn);
        }

        public override void OnReceive(Session aSession, string aName, string aValue)
        {
            if (aName == "Select")
            {
                iPreferences.SelectedProductUdn = aValue;
                Send("Selected", aValue);
                SelectedChanged();
            }
        }

        private void DeviceChanged(object sender, EventArgs e)
        {
            lock (iLock)
            {
                Send("Devices", Json());
            }
        }

        private void DevicesChanged(string aUdn)
        {
            DeviceChanged(this, EventArgs.Empty);
            if (aUdn == iPreferences.SelectedProductUdn)
            {
                SelectedChanged();
            }
        }

        private void SelectedChanged()
        {
            var handler = EventSelectedChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private JsonArray<JsonObject> Json()
        {
            var devices = new JsonArray<JsonObject>();
            lock (iLock)
            {
                foreach (var device in iDevices.OrderBy(d => d))
                {
                    devices.Add(device.Json);
                }
            }
            return devices;
        }
    }
}
