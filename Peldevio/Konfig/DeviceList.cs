/*
 * Tracks the devices reported by a control-point list, holding each new one as pending until it
 * reports ready and only then announcing it. Subclasses set iDeviceList, route its add and remove
 * callbacks to CpDeviceAdded and CpDeviceRemoved, and hand DeviceReadyOk and DeviceReadyError to
 * the devices they create. iLock guards both lists and the disposed flag, while the added and
 * removed handlers run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Net.Core;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public abstract class DeviceList<T> : IDisposable where T : IDevice
    {
        /* Checks:
         * Following a remove message, there will be no more calls to add a device with that UDN.
         *      Given keeping track of all UDNs ever is excessive, we'll just remove UDNs in some places.
         *      This will work for pretty much everything we use it for.
         */

        readonly object iLock;
        readonly Action<T> iHandlerAdded;
        readonly Action<T> iHandlerRemoved;
        /// <summary>
        /// Devices that are created but not yet ready. None of them has been passed to the added
        /// handler.
        /// </summary>
        List<T> iPendingDevices;
        /// <summary>
        /// Ready devices, each already passed to the added handler.
        /// </summary>
        List<T> iDevices;

        bool iDisposed;

        /// <summary>
        /// Must be set by the subclass constructor, because Dispose and Refresh use it.
        /// </summary>
        protected CpDeviceList iDeviceList;
        protected abstract T CreateDevice(ICpDevice aDevice);

        protected DeviceList(Action<T> aHandlerAdded, Action<T> aHandlerRemoved)
        {
            iLock = new object();
            iHandlerAdded = aHandlerAdded;
            iHandlerRemoved = aHandlerRemoved;
            iPendingDevices = new List<T>();
            iDevices = new List<T>();

            iDisposed = false;
        }

        /// <summary>
        /// The control-point list is disposed first so that no further add or remove callbacks
        /// arrive. Ready devices are then copied and cleared under the lock and disposed outside
        /// it, without calling the removed handler. Pending devices are simply dropped: their later
        /// ready callback sees iDisposed and disposes them, and an error callback disposes them
        /// anyway.
        /// </summary>
        public void Dispose()
        {
            iDeviceList.Dispose();

            IEnumerable<T> devices = null;

            lock (iLock)
            {
                if (iDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                iPendingDevices.Clear();

                devices = iDevices.ToArray();
                iDevices.Clear();

                iDisposed = true;
            }

            foreach (IDevice d in devices)
            {
                d.Dispose();
            }
        }

        public void Refresh()
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }

                UserLog.WriteLine(GetType().Name + ": Refresh()");

                iDeviceList.Refresh();
            }
        }

        protected void CpDeviceAdded(ICpDevice aCpDevice)
        {
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }

                // CreateDevice runs while the lock is held. A null result means the device was not
                // claimed, and it is only logged.
                T device = CreateDevice(aCpDevice);

                if (device != null)
                {
                    // check that the device we're about to add isn't a duplicate.
                    Assert.Check(iPendingDevices.All(d => d.Udn != aCpDevice.Udn()));
                    Assert.Check(iDevices.All(d => d.Udn != aCpDevice.Udn()));

                    UserLog.WriteLine(GetType().Name + ": Device+             Udn{" + aCpDevice.Udn() + "}");

                    iPendingDevices.Add(device);
                }
                else
                {
                    UserLog.WriteLine(GetType().Name + ": Device ignored      Udn{" + aCpDevice.Udn() + "}");
                }
            }
        }

        protected void CpDeviceRemoved(ICpDevice aCpDevice)
        {
            T deviceToRemove;
            deviceToRemove = default(T);

            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }

                // A device removed while still pending is dropped without being disposed here. Its
                // later ready callback no longer finds it in iPendingDevices and disposes it then.
                T dPending = iPendingDevices.SingleOrDefault(d => d.Udn == aCpDevice.Udn());
                if (dPending != null)
                {
                    UserLog.WriteLine(GetType().Name + ": Device- (pending)   Udn{" + aCpDevice.Udn() + "}");

                    // don't even tell the device list handler as it didn't know the device existed in the first place
                    iPendingDevices.Remove(dPending);

                    return;
                }

                deviceToRemove = iDevices.SingleOrDefault(d => d.Udn == aCpDevice.Udn());
                if (deviceToRemove != null)
                {
                    UserLog.WriteLine(GetType().Name + ": Device-             Udn{" + aCpDevice.Udn() + "}");

                    iDevices.Remove(deviceToRemove);
                }
            }

            // Runs outside the lock, so the handler can call back into this list. The handler sees
            // the device before it is disposed.
            if (deviceToRemove != null)
            {
                // an error is acceptable, but still tell device list handler we're not have this device any more
                iHandlerRemoved(deviceToRemove);

                // remove device from presenter
                deviceToRemove.Dispose();
            }
        }

        protected void DeviceReadyOk(T aDevice)
        {
            lock (iLock)
            {
                // Example: a remove arrives while the device is still subscribing, so it has
                // already left iPendingDevices, and it is disposed here without the added handler
                // ever seeing it.
                if (iDisposed || !iPendingDevices.Contains(aDevice))
                {
                    // remove the device and drop it as a remove notification has been received while subscribing / getting the room
                    aDevice.Dispose();
                    return;
                }

                UserLog.WriteLine(GetType().Name + ": DeviceReadyOk                Udn{" + aDevice.Udn + "}");

                iPendingDevices.Remove(aDevice);
                iDevices.Add(aDevice);
            }

            // Called outside the lock, after the device is already in iDevices, so a remove that
            // arrives meanwhile finds it there.
            iHandlerAdded(aDevice);
        }

        protected void DeviceReadyError(T aDevice)
        {
            lock (iLock)
            {
                // The device is disposed whether or not it is still pending, so one that was
                // removed earlier and then failed is still cleaned up.
                if (iPendingDevices.Contains(aDevice))
                {
                    UserLog.WriteLine(GetType().Name + ": DeviceReadyError             Udn{" + aDevice.Udn + "}");
                    iPendingDevices.Remove(aDevice);
                }

                // we need to unsubscribe in order to have no more action requests on the stack
                aDevice.Dispose();
            }
        }
    }
}
