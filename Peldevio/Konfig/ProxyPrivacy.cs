/*
 * Mirrors a player's Privacy service: the policy version the user agreed to, kept up to date from
 * the service's events (0 before the first one), and SetPolicyDetails, sent asynchronously. The
 * constructor reports readiness through aReadyOk when the initial event arrives, or through
 * aReadyError if setup throws.
 */
using System;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class ProxyPrivacy : Proxy<ICpProxyPeldevioCoUkPrivacy1>
    {
        private uint iPolicyAgreed;

        public ProxyPrivacy(ICpProxyPeldevioCoUkPrivacy1 aProxy, Action<ProxyPrivacy> aReadyOk, Action<ProxyPrivacy> aReadyError)
            : base(aProxy)
        {
            try
            {
                iProxy.SetPropertyInitialEvent(() =>
                {
                    ProxyHelper.InvokeOnThread(() =>
                    {
                        aReadyOk(this);
                    });
                });

                iProxy.SetPropertyPolicyAgreedChanged(PolicyAgreedChanged);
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

        public uint PolicyAgreed
        {
            get
            {
                return iPolicyAgreed;
            }
        }

        public void SetPolicyDetails(string aDetails, Action<ProxyPrivacy> aOk, Action<ProxyPrivacy> aError)
        {
            ProxyHelper.AsyncInvoke(
                    (CpProxy.CallbackAsyncComplete c) => iProxy.BeginSetPolicyDetails(aDetails, c),
                    (IntPtr h) => iProxy.EndSetPolicyDetails(h),
                    () => aOk(this),
                    () => aError(this));
        }

        private void PolicyAgreedChanged()
        {
            ProxyHelper.InvokeOnThread(() =>
            {
                lock (iLock)
                {
                    if (!IsDisposed)
                    {
                        iPolicyAgreed = iProxy.PropertyPolicyAgreed();
                    }
                }
            });
        }
    }
}
