/*
 * Declares small shared types: a close decision of Allow or Cancel, an analytic that runs and then
 * calls back with itself, and a provider of encryptor and decryptor transforms.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;

using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using CyreTro.Net.Core;
using CyreTro.Net.Device;
using CyreTro.Net.Device.Providers;

using Peldevio;
using Peldevio.ossExaktXml;
using Peldevio.ossExaktReprog;
using Peldevio.Konfig;
using Peldevio.ossExaktCompatibility;
using System.Windows.Threading;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using System.Security.Cryptography.X509Certificates;
using Peldevio.ossExaktOptimisation;
using System.Windows.Markup;

namespace Peldevio
{
    namespace Konfig
    {
        public enum CloseResponse
        {
            Allow,
            Cancel
        }

        public interface IAnalytic
        {
            /// <summary>
            /// Do hands this same IAnalytic to aDone when it finishes, so Exception can be read
            /// there.
            /// </summary>
            void Do(Action<IAnalytic> aDone);
            Exception Exception { get; }
        }

        public interface IEncryptionProvider
        {
            /// <summary>
            /// CryptoStream takes ICryptoTransform objects, one for writing encrypted data and one
            /// for reading it back.
            /// </summary>
            ICryptoTransform Encryptor { get; }
            ICryptoTransform Decryptor { get; }
        }
    }
}
