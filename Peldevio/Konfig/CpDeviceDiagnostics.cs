/*
 * Diagnostics of a player: what the program has found wrong with it (CdPlayerProblem: the player
 * reports a problem with the CD player it drives). Each kind of finding is shown as a diagnostics
 * item with its own id, type and JSON; CpDeviceDiagnosticsProxyCdPlayer is the CD player's.
 */
using System;
using CyreTro.Xapp;

namespace Peldevio.Konfig
{
    public enum EDiagnosticsType
    {
        eProxyCdPlayer
    }

    public class CpDeviceDiagnostics
    {
        public CpDeviceDiagnostics(string aUdn, bool aCdPlayerProblem)
        {
            Udn = aUdn;
            CdPlayerProblem = aCdPlayerProblem;
        }

        public string Udn { get; private set; }
        public bool CdPlayerProblem { get; private set; }
    }

    public abstract class CpDeviceDiagnosticsItem
    {
        protected readonly CpDeviceDiagnostics iDevice;

        protected CpDeviceDiagnosticsItem(CpDeviceDiagnostics aDevice)
        {
            iDevice = aDevice;
        }

        public abstract string Id { get; }
        public abstract EDiagnosticsType Type { get; }

        /// <summary>
        /// Id, Type (e.g. "ProxyCdPlayer") and Udn; each item adds its own findings.
        /// </summary>
        public virtual JsonObject Json
        {
            get
            {
                var json = new JsonObject();
                json.Add("Id", new JsonValueString(Id));
                json.Add("Type", new JsonValueString(Type.ToString().Substring(1)));
                json.Add("Udn", new JsonValueString(iDevice.Udn));
                return json;
            }
        }
    }
}
