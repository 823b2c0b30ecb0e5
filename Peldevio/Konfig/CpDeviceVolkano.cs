/*
 * The base of a player seen through its Volkano service, in main mode (CpDeviceMain) or fallback
 * mode (CpDeviceFallback). SetVolkano copies the player's identity from the service, so it stays
 * after the proxy is disposed; each mode decides the room, name and image it shows.
 */
using System;
using System.Collections.Generic;
using CyreTro.Net.ControlPoint;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public abstract class CpDeviceVolkano : IDisposable
    {
        private readonly string iUdn;
        private string iMacAddress;
        private string iProductId;
        private string iSoftwareVersion;
        private string iUglyName;
        private IEnumerable<string> iPcbNumberList;

        protected CpDeviceVolkano(ICpDevice aDevice)
        {
            iUdn = aDevice.Udn();
            iMacAddress = iProductId = iSoftwareVersion = iUglyName = String.Empty;
            iPcbNumberList = new string[0];
        }

        protected void SetVolkano(ProxyVolkano aVolkano)
        {
            iMacAddress = aVolkano.MacAddress;
            iProductId = aVolkano.ProductId;
            iSoftwareVersion = aVolkano.SoftwareVersion;
            iUglyName = aVolkano.UglyName;
            iPcbNumberList = aVolkano.PcbNumberList;
        }

        public string Udn { get { return iUdn; } }
        public string MacAddress { get { return iMacAddress; } }
        public string ProductId { get { return iProductId; } }
        public string SoftwareVersion { get { return iSoftwareVersion; } }
        public string UglyName { get { return iUglyName; } }
        public IEnumerable<string> PcbNumberList { get { return iPcbNumberList; } }

        public abstract string Room { get; }
        public abstract string Name { get; }
        public abstract string ImageUri { get; }

        /// <summary>
        /// Room and name as the player names itself on the network, e.g. "Lounge:Studio Player".
        /// </summary>
        public string Fullname { get { return Room + ":" + Name; } }

        public JsonObject Json
        {
            get
            {
                var json = new JsonObject();
                json.Add("Udn", new JsonValueString(Udn));
                json.Add("Room", new JsonValueString(Room));
                json.Add("Name", new JsonValueString(Name));
                json.Add("ImageUri", new JsonValueString(ImageUri));
                json.Add("Fullname", new JsonValueString(Fullname));
                json.Add("MacAddress", new JsonValueString(MacAddress));
                json.Add("ProductId", new JsonValueString(ProductId));
                json.Add("SoftwareVersion", new JsonValueString(SoftwareVersion));
                return json;
            }
        }

        public virtual void Dispose()
        {
        }
    }
}
