/*
 * Declares the device types found on the network. Every device is identified by its Udn and is
 * disposable. Recognised devices add a type, a presentation address, JSON and a sort order, and
 * raise Changed. Reprogrammable devices expose hardware and software identity, their Exakt devices
 * and an object to lock on. An IDeviceUpdate holds string parameters and has Prepare and Apply
 * steps; Apply takes privacy details and a callback for changes.
 */
using System;
using System.Collections.Generic;
using Peldevio.ossExaktCompatibility;
using Peldevio.ossExaktReprog;
using Peldevio.ossExaktXml;
using Newtonsoft.Json.Linq;
using CyreTro.Net.Core;
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using CyreTro.Xapp;

namespace Peldevio
{
    namespace Konfig
    {
        public enum ERecognisedType
        {
            eDs, eDsx, eMediaServer, eMediaRenderer, eSonos
        }

        public enum ENetworkConnectivityStatus
        {
            /// <summary>
            /// Values run Offline 0, AuthenticationRequired 1, NoDns 2 and Online 3.
            /// </summary>
            Offline, AuthenticationRequired, NoDns, Online
        }

        public interface IDevice : IDisposable
        {
            string Udn { get; }
        }

        /// <summary>
        /// Being IComparable lets lists of recognised devices be sorted with List.Sort or OrderBy
        /// without a separate comparer.
        /// </summary>
        public interface ICpDeviceRecognised : IDevice, IComparable<ICpDeviceRecognised>
        {
            ERecognisedType Type { get; }
            string PresentationUri { get; }
            JsonObject Json { get; }
            string Fullname { get; }

            event EventHandler<EventArgs> Changed;
        }

        public interface ICpDeviceReprogrammable
        {
            string Udn { get; }
            string MacAddress { get; }
            string Room { get; }
            string Fullname { get; }
            IEnumerable<string> PcbNumberList { get; }
            string SoftwareVersion { get; }
            string ProductId { get; }
            string UglyName { get; }
            IEnumerable<IExaktDevice> ExaktDeviceList { get; }
            string ExaktLinkVersion { get; }
            CpDeviceReprogrammable.EStatus Status { get; }
            uint PrivacyAgreedVersion { get; }

            void SetPrivacyDetails(string aPrivacyDetails, Action aOk, Action aError);

            JsonObject Json { get; }
            /// <summary>
            /// An object to use with the C# lock statement.
            /// </summary>
            object UpdateLock { get; }

            void WaitForMain(int aMilliseconds);

            event EventHandler<EventArgs> Changed;
            event EventHandler<EventArgs> ExaktDeviceListChanged;
        }

        public interface IDeviceUpdate
        {
            string Id { get; }
            JsonObject Json { get; }
            bool RequiresKonfigUpdate { get; }
            Dictionary<string, string> Parameters { get; }

            void SetParameter(string aKey, string aValue);
            void Prepare();
            void Apply(string aPrivacyDetails, Action aChanged);
        }
    }
}
