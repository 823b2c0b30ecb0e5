/*
 * Mirrors a player's Configuration service: its parameter list as XML, kept from the service's
 * events with an event for each change, and SetParameter, sent asynchronously. The constructor
 * reports readiness through aReadyOk when the initial event arrives, or through aReadyError if
 * setup throws.
 */
using System;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class ProxyConfiguration : Proxy<ICpProxyPeldevioCoUkConfiguration1>
    {
        /// <summary>
        /// Empty until the first parameter XML change event arrives.
        /// </summary>
        private string iParameterXml;

        public ProxyConfiguration(ICpProxyPeldevioCoUkConfiguration1 aProxy, Action<ProxyConfiguration> aReadyOk, Action<ProxyConfiguration> aReadyError)
            : base(aProxy)
        {
            iParameterXml = String.Empty;

            try
            {
                iProxy.SetPropertyInitialEvent(() =>
                {
                    // aReadyOk is run through ProxyHelper.InvokeOnThread, like every callback in
                    // this class.
                    ProxyHelper.InvokeOnThread(() =>
                    {
                        aReadyOk(this);
                    });
                });

                iProxy.SetPropertyParameterXmlChanged(ParameterXmlChanged);
                iProxy.Subscribe();
            }
            catch (Exception)
            {
                // Any exception while registering handlers or subscribing is reported through
                // aReadyError instead of leaving the constructor.
                ProxyHelper.InvokeOnThread(() =>
                {
                    aReadyError(this);
                });
            }
        }

        public string ParameterXml { get { return iParameterXml; } }

        public event EventHandler EventParameterXmlChanged;

        public void SetParameter(string aTarget, string aName, string aValue, Action<ProxyConfiguration> aOk, Action<ProxyConfiguration> aError)
        {
            // Completes asynchronously with aOk on success or aError on failure, each given this
            // proxy.
            ProxyHelper.AsyncInvoke(
                    (CpProxy.CallbackAsyncComplete c) => iProxy.BeginSetParameter(aTarget, aName, aValue, c),
                    (IntPtr h) => iProxy.EndSetParameter(h),
                    () => aOk(this),
                    () => aError(this));
        }

        private void ParameterXmlChanged()
        {
            ProxyHelper.InvokeOnThread(() =>
            {
                // The new XML is read under iLock and skipped once the proxy is disposed, so no
                // event follows disposal; the event itself is raised outside the lock.
                lock (iLock)
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    iParameterXml = iProxy.PropertyParameterXml();
                }

                var ev = EventParameterXmlChanged;
                if (ev != null)
                {
                    ev(this, EventArgs.Empty);
                }
            });
        }
    }
}
