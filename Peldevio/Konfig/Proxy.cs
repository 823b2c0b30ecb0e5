/*
 * Base for proxy wrappers: it owns a disposable CyreTro proxy and shares iLock with subclasses.
 * Dispose sets the flag and disposes the proxy under that lock, so subclass code that checks
 * IsDisposed while holding iLock never reads a disposed proxy.
 */
using System;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class Proxy<T> : IDisposable where T : IDisposable
    {
        protected readonly Object iLock;
        protected readonly T iProxy;
        private bool iDisposed;

        public Proxy(T aProxy)
        {
            iLock = new Object();
            iProxy = aProxy;
            iDisposed = false;
        }

        public void Dispose()
        {
            lock (iLock)
            {
                iDisposed = true;
                iProxy.Dispose();
            }
        }

        public bool IsDisposed
        {
            get
            {
                lock (iLock)
                {
                    return iDisposed;
                }
            }
        }
    }
}
