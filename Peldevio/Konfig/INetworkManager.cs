/*
 * Declares network selection. An adapter list holds subnets as unsigned integers, with a current
 * one and its adapter. A manager switches the subnet and raises AdapterListChanged. A connectivity
 * checker's Refresh calls back when done and raises ConnectionStatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

namespace Peldevio
{
    namespace Konfig
    {
        public interface IAdapterList
        {
            uint Current { get; }
            NetworkAdapter Adapter { get; }
            IEnumerable<uint> Subnets { get; }
            IEnumerable<string> Adapters { get; }
        }

        public interface INetworkManager
        {
            IAdapterList AdapterList { get; }

            void SetSubnet(uint aSubnet);

            event EventHandler<EventArgs> AdapterListChanged;
        }

        public interface INcsi
        {
            void Refresh(Action aRefreshDone);
            ENetworkConnectivityStatus Status { get; }

            event EventHandler<EventArgs> ConnectionStatusChanged;
        }
    }
}
