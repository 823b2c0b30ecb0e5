/*
 * Stand-in for CyreTro.Net.Core (the UPnP stack's network layer): the network adapters the stack
 * can run on. Only the loopback adapter is reported, so what the program serves to devices and
 * every simulated device (CyreTro.Net.Device.cs) are on this machine. Addresses are IPv4 integers in
 * the form `new IPAddress((long)aAddress)` reads: the first octet in the lowest byte.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace CyreTro.Net.Core
{
    public class NetworkAdapter : IDisposable
    {
        private readonly uint iAddress;
        private readonly uint iNetmask;
        private readonly string iName;

        public NetworkAdapter(IPAddress aAddress, IPAddress aNetmask, string aName)
        {
            iAddress = BitConverter.ToUInt32(aAddress.GetAddressBytes(), 0);
            iNetmask = BitConverter.ToUInt32(aNetmask.GetAddressBytes(), 0);
            iName = aName;
        }

        public uint Address() { return iAddress; }
        public uint Netmask() { return iNetmask; }
        public uint Subnet() { return iAddress & iNetmask; }
        public string Name() { return iName; }
        public string FullName() { return new IPAddress(iAddress) + " (" + iName + ")"; }

        public void Dispose() { }
    }

    /// <summary>
    /// The adapters the stack may use. The stand-in always holds the one loopback adapter, so
    /// Changed is never raised; it is there for a caller that follows adapter changes.
    /// </summary>
    public class NetworkAdapterList : IDisposable
    {
        private readonly NetworkAdapter[] iAdapters = { new NetworkAdapter(IPAddress.Loopback, IPAddress.Parse("255.0.0.0"), "loopback") };

        public IList<NetworkAdapter> Adapters() { return iAdapters; }

        public event EventHandler<EventArgs> Changed;

        public void Dispose() { }
    }
}
