/*
 * The network adapters the program can use, and the current one: the adapter on the chosen subnet,
 * else the first.
 */
using System.Collections.Generic;
using System.Linq;
using CyreTro.Net.Core;

namespace Peldevio.Konfig
{
    public class AdapterList : IAdapterList
    {
        private readonly IList<NetworkAdapter> iAdapters;

        public AdapterList(IList<NetworkAdapter> aAdapters, uint aSubnet)
        {
            iAdapters = aAdapters;
            Adapter = aAdapters.FirstOrDefault(a => a.Subnet() == aSubnet) ?? aAdapters.FirstOrDefault();
            Current = (Adapter == null) ? 0 : Adapter.Subnet();
        }

        public uint Current { get; private set; }
        public NetworkAdapter Adapter { get; private set; }
        public IEnumerable<uint> Subnets { get { return iAdapters.Select(a => a.Subnet()); } }
        public IEnumerable<string> Adapters { get { return iAdapters.Select(a => a.FullName()); } }
    }
}
