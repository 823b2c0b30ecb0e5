/*
 * Stand-in for CyreTro.Net.ControlPoint (the UPnP control point): discovered devices, the list that
 * reports them, the base of the generated service proxies and the proxy error. Devices are the
 * simulated ones of CyreTro.Net.Device.cs. Discovery callbacks and property-change callbacks run in
 * order on one event thread; an action's Begin form completes on a pool thread; ProxyHelper
 * gives the program's proxy wrappers their own ordered thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using CyreTro.Net.Device;

namespace CyreTro.Net.ControlPoint
{
    /// <summary>An action that failed. Code 801 means the device is busy: try again later.</summary>
    public class ProxyError : Exception
    {
        public ProxyError() : this(0, "Proxy error") { }

        public ProxyError(uint aCode, string aDescription) : base(aCode + ": " + aDescription)
        {
            Code = aCode;
            Description = aDescription;
        }

        public uint Code { get; private set; }
        public string Description { get; private set; }

        public const uint kInvalidArgument = 800;
        public const uint kBusy = 801;
        public const uint kRejected = 802;
        public const uint kDownloadFailed = 803;
        public const uint kNoService = 404;
        public const uint kUnreachable = 0;
    }

    public interface ICpDevice
    {
        string Udn();

        /// <summary>
        /// Keys: "Upnp.DeviceXml" (the device description), "Upnp.Service.{domain}.{type}" (value:
        /// the service version; domain with dashes, e.g. av-cyretro-org), "Upnp.FriendlyName",
        /// "Upnp.ModelName", "Upnp.Type", "Upnp.PresentationUrl".
        /// </summary>
        bool GetAttribute(string aKey, out string aValue);
    }

    internal sealed class CpDevice : ICpDevice
    {
        internal readonly SimulatedDevice iDevice;

        internal CpDevice(SimulatedDevice aDevice) { iDevice = aDevice; }

        public string Udn() { return iDevice.Udn; }

        public bool GetAttribute(string aKey, out string aValue)
        {
            return iDevice.iAttributes.TryGetValue(aKey, out aValue);
        }
    }

    public abstract class CpDeviceList : IDisposable
    {
        public abstract void Refresh();
        public abstract void Dispose();
    }

    /// <summary>
    /// Reports every simulated device: added once it is first seen (the folder is read when the
    /// list is made, every second while it is open, as the devices' announcements would tell, and
    /// at each Refresh), removed when its file goes or while it reboots. A file that changes is read
    /// as a new device: removed, then added. Callbacks come on the event thread.
    /// </summary>
    public class CpDeviceListUpnpAll : CpDeviceList
    {
        private readonly object iLock = new object();
        private readonly Action<CpDeviceList, ICpDevice> iAdded;
        private readonly Action<CpDeviceList, ICpDevice> iRemoved;
        private readonly List<SimulatedDevice> iAnnounced = new List<SimulatedDevice>();
        private readonly Timer iAnnouncements;
        private bool iDisposed;

        public CpDeviceListUpnpAll(Action<CpDeviceList, ICpDevice> aAdded, Action<CpDeviceList, ICpDevice> aRemoved)
        {
            iAdded = aAdded;
            iRemoved = aRemoved;
            SimulatedDevice.PresenceChanged += PresenceChanged;
            SimulatedDevice.Scan();
            PresenceChanged();
            iAnnouncements = new Timer(_ => Refresh(), null, 1000, 1000);
        }

        public override void Refresh()
        {
            SimulatedDevice.Scan();
        }

        public override void Dispose()
        {
            iAnnouncements.Dispose();
            SimulatedDevice.PresenceChanged -= PresenceChanged;
            lock (iLock)
            {
                iDisposed = true;
            }
        }

        private void PresenceChanged()
        {
            Events.Queue.Post(Reconcile);
        }

        private void Reconcile()
        {
            var present = SimulatedDevice.Present();
            List<SimulatedDevice> removed, added;
            lock (iLock)
            {
                if (iDisposed)
                {
                    return;
                }
                removed = iAnnounced.Except(present).ToList();
                added = present.Except(iAnnounced).ToList();
                iAnnounced.RemoveAll(removed.Contains);
                iAnnounced.AddRange(added);
            }
            foreach (var d in removed)
            {
                iRemoved(this, d.iCpDevice);
            }
            foreach (var d in added)
            {
                iAdded(this, d.iCpDevice);
            }
        }
    }

    public interface ICpProxy : IDisposable
    {
        void Subscribe();
        void Unsubscribe();
        /// <summary>Called once after the first event of a subscription (every property's change callback has run).</summary>
        void SetPropertyInitialEvent(Action aInitialEvent);
    }

    /// <summary>
    /// Base of the generated proxies. Each action has SyncX (runs on the caller's thread and throws
    /// ProxyError), and BeginX(..., callback) + EndX(handle, out ...) (the callback runs on a pool
    /// thread; EndX gives the results or throws). PropertyX() reads the device's current value;
    /// SetPropertyXChanged callbacks run on the event thread while subscribed, in change order.
    /// </summary>
    public class CpProxy : ICpProxy
    {
        public delegate void CallbackAsyncComplete(IntPtr aAsyncHandle);

        internal readonly SimulatedDevice iDevice;
        internal readonly string iService;
        private readonly string iServiceKey;
        private readonly string[] iProperties;
        private readonly Dictionary<string, Action> iChanged = new Dictionary<string, Action>();
        private Action iInitialEvent;
        private bool iSubscribed;
        private readonly object iLock = new object();

        protected CpProxy(ICpDevice aDevice, string aDomain, string aType, params string[] aProperties)
        {
            var device = aDevice as CpDevice;
            if (device == null)
            {
                throw new ArgumentException("Not a device of the control point", "aDevice");
            }
            iDevice = device.iDevice;
            iService = aType;
            iServiceKey = "Upnp.Service." + aDomain + "." + aType;
            iProperties = aProperties;
        }

        internal SimulatedDevice Device
        {
            get
            {
                iDevice.CheckReachable();
                string version;
                if (!iDevice.iAttributes.TryGetValue(iServiceKey, out version))
                {
                    throw new ProxyError(ProxyError.kNoService, "Device " + iDevice.Udn + " has no " + iService + " service");
                }
                return iDevice;
            }
        }

        public void Subscribe()
        {
            var device = Device;
            lock (iLock)
            {
                if (iSubscribed)
                {
                    return;
                }
                iSubscribed = true;
            }
            device.AddSubscriber(this);
            Events.Queue.Post(() =>
            {
                foreach (var p in iProperties)
                {
                    Fire(p);
                }
                Action initial;
                lock (iLock)
                {
                    initial = iSubscribed ? iInitialEvent : null;
                }
                if (initial != null)
                {
                    initial();
                }
            });
        }

        public void Unsubscribe()
        {
            lock (iLock)
            {
                iSubscribed = false;
            }
            iDevice.RemoveSubscriber(this);
        }

        public virtual void Dispose()
        {
            Unsubscribe();
        }

        public void SetPropertyInitialEvent(Action aInitialEvent) { lock (iLock) { iInitialEvent = aInitialEvent; } }

        protected void SetPropertyChanged(string aProperty, Action aChanged)
        {
            lock (iLock)
            {
                iChanged[aProperty] = aChanged;
            }
        }

        /// <summary>Runs on the event thread: the named property's callback, if any.</summary>
        internal void Fire(string aProperty)
        {
            Action changed = null;
            lock (iLock)
            {
                if (!iSubscribed)
                {
                    return;
                }
                iChanged.TryGetValue(aProperty, out changed);
            }
            if (changed != null)
            {
                changed();
            }
        }

        protected void Sync(Action<SimulatedDevice> aAction)
        {
            aAction(Device);
        }

        protected T Sync<T>(Func<SimulatedDevice, T> aAction)
        {
            return aAction(Device);
        }

        protected void Begin(Action<SimulatedDevice> aAction, CallbackAsyncComplete aCallback)
        {
            Begin<object>(d => { aAction(d); return null; }, aCallback);
        }

        protected void Begin<T>(Func<SimulatedDevice, T> aAction, CallbackAsyncComplete aCallback)
        {
            var invocation = new Invocation();
            var handle = GCHandle.ToIntPtr(GCHandle.Alloc(invocation));
            ThreadPool.QueueUserWorkItem(s =>
            {
                try
                {
                    invocation.Result = Sync(aAction);
                }
                catch (Exception e)
                {
                    invocation.Error = e;
                }
                aCallback(handle);
            });
        }

        protected object End(IntPtr aAsyncHandle)
        {
            var handle = GCHandle.FromIntPtr(aAsyncHandle);
            var invocation = (Invocation)handle.Target;
            handle.Free();
            if (invocation.Error is ProxyError)
            {
                throw new ProxyError(((ProxyError)invocation.Error).Code, ((ProxyError)invocation.Error).Description);
            }
            if (invocation.Error != null)
            {
                throw new ProxyError(0, invocation.Error.Message);
            }
            return invocation.Result;
        }

        private class Invocation
        {
            public object Result;
            public Exception Error;
        }
    }

    /// <summary>
    /// Helpers for wrappers around the proxies. InvokeOnThread runs actions one at a time, in order,
    /// on one thread of its own. AsyncInvoke runs aBegin with a completion callback that calls aEnd
    /// and then aOk, or aError if aBegin or aEnd threw; aOk and aError run on the completing thread.
    /// </summary>
    public static class ProxyHelper
    {
        private static readonly Events sThread = new Events("ProxyHelper");

        public static void InvokeOnThread(Action aAction)
        {
            sThread.Post(aAction);
        }

        public static void AsyncInvoke(Action<CpProxy.CallbackAsyncComplete> aBegin, Action<IntPtr> aEnd, Action aOk, Action aError)
        {
            try
            {
                aBegin(h =>
                {
                    bool ok;
                    try
                    {
                        aEnd(h);
                        ok = true;
                    }
                    catch (Exception)
                    {
                        ok = false;
                    }
                    (ok ? aOk : aError)();
                });
            }
            catch (Exception)
            {
                aError();
            }
        }
    }

    /// <summary>A thread that runs posted actions one at a time, in order.</summary>
    internal sealed class Events
    {
        internal static readonly Events Queue = new Events("CyreTro.Net events");

        private readonly BlockingCollection<Action> iQueue = new BlockingCollection<Action>();

        internal Events(string aName)
        {
            new Thread(Run) { IsBackground = true, Name = aName }.Start();
        }

        internal void Post(Action aAction)
        {
            iQueue.Add(aAction);
        }

        private void Run()
        {
            foreach (var action in iQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(Thread.CurrentThread.Name + ": unhandled exception in callback: " + e);
                }
            }
        }
    }
}
