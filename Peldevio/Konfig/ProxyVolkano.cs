/*
 * Reads a player's Volkano service: product id, software version, MAC address, ugly name, PCB
 * numbers and boot mode. The service events nothing, so the constructor reads every value once on
 * a pool thread and keeps it; aReadyOk, or aReadyError if a read fails, then runs on the
 * ProxyHelper thread like the callbacks of the other wrappers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;

namespace Peldevio.Konfig
{
    public class ProxyVolkano : Proxy<ICpProxyPeldevioCoUkVolkano1>
    {
        public const string kBootModeFallback = "Fallback";

        private string iProductId;
        private string iSoftwareVersion;
        private string iMacAddress;
        private string iUglyName;
        private string iBootMode;
        private string[] iPcbNumberList;

        public ProxyVolkano(ICpProxyPeldevioCoUkVolkano1 aProxy, Action<ProxyVolkano> aReadyOk, Action<ProxyVolkano> aReadyError)
            : base(aProxy)
        {
            ThreadPool.QueueUserWorkItem(s =>
            {
                Action<ProxyVolkano> ready = aReadyOk;
                try
                {
                    string pcbNumbers;
                    iProxy.SyncProductId(out iProductId);
                    iProxy.SyncSoftwareVersion(out iSoftwareVersion);
                    iProxy.SyncMacAddress(out iMacAddress);
                    iProxy.SyncUglyName(out iUglyName);
                    iProxy.SyncBootMode(out iBootMode);
                    iProxy.SyncPcbNumbers(out pcbNumbers);
                    // The service gives the boards' numbers separated by spaces.
                    iPcbNumberList = pcbNumbers.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (Exception)
                {
                    ready = aReadyError;
                }

                ProxyHelper.InvokeOnThread(() =>
                {
                    ready(this);
                });
            });
        }

        public string ProductId { get { return iProductId; } }
        public string SoftwareVersion { get { return iSoftwareVersion; } }
        public string MacAddress { get { return iMacAddress; } }
        public string UglyName { get { return iUglyName; } }
        public IEnumerable<string> PcbNumberList { get { return iPcbNumberList; } }

        /// <summary>
        /// "Main", or kBootModeFallback while the player runs its fallback software (after a failed
        /// update, for example) and can only be reprogrammed.
        /// </summary>
        public string BootMode { get { return iBootMode; } }
    }
}
