/*
 * Presents a diagnostics device as a CD player diagnostics item: it reports whether the device has
 * a CD player problem and adds that flag to the JSON built by the base item.
 */
using System;

using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public class CpDeviceDiagnosticsProxyCdPlayer : CpDeviceDiagnosticsItem
    {
        public CpDeviceDiagnosticsProxyCdPlayer(CpDeviceDiagnostics aDevice) : base(aDevice)
        {
        }

        public bool CdPlayerProblem { get { return iDevice.CdPlayerProblem; } }

        /// <summary>
        /// For example, a Udn of abc gives the Id ProxyCdPlayer-abc.
        /// </summary>
        public override string Id { get { return string.Format("ProxyCdPlayer-{0}", iDevice.Udn); } }
        public override EDiagnosticsType Type { get { return EDiagnosticsType.eProxyCdPlayer; } }

        public override JsonObject Json
        {
            get
            {
                JsonObject jsonObject = base.Json;

                jsonObject.Add("CdPlayerProblem", new JsonValueBool(iDevice.CdPlayerProblem));

                return jsonObject;
            }
        }
    }
}
