/*
 * Stand-in for CyreTro.Net.ControlPoint.Proxies (the generated service proxies) on the simulated
 * devices of CyreTro.Net.Device.cs, with the members the program calls. Each proxy takes the
 * ICpDevice, and has for an action SyncX(...) or BeginX(..., callback) + EndX(handle, out ...),
 * for an evented property PropertyX() (the device's current value) and SetPropertyXChanged(Action),
 * plus Subscribe, Unsubscribe, SetPropertyInitialEvent and Dispose (CpProxy). A proxy for a
 * service the device does not list throws ProxyError 404 on use.
 */
using System;
using System.Text.RegularExpressions;

using Cb = CyreTro.Net.ControlPoint.CpProxy.CallbackAsyncComplete;

namespace CyreTro.Net.ControlPoint.Proxies
{
    public interface ICpProxyAvCyretroOrgProduct1 : ICpProxy
    {
        void SyncSetStandby(bool aValue);
        void BeginSetStandby(bool aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetStandby(IntPtr aAsyncHandle);
        void SyncSetSourceIndex(uint aValue);

        void SetPropertyAttributesChanged(Action aChanged);
        void SetPropertyProductRoomChanged(Action aChanged);
        void SetPropertyProductNameChanged(Action aChanged);
        void SetPropertyProductImageUriChanged(Action aChanged);
        void SetPropertyModelNameChanged(Action aChanged);
        void SetPropertyStandbyChanged(Action aChanged);
        string PropertyAttributes();
        string PropertyProductRoom();
        string PropertyProductName();
        string PropertyProductImageUri();
        string PropertyModelName();
        bool PropertyStandby();
    }

    /// <summary>urn:av-cyretro-org:service:Product:1. Attributes: space-separated tokens (e.g. "Exakt peldevio.co.uk:Privacy").</summary>
    public class CpProxyAvCyretroOrgProduct1 : CpProxy, ICpProxyAvCyretroOrgProduct1
    {
        public CpProxyAvCyretroOrgProduct1(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Product", "Attributes", "ProductRoom", "ProductName", "ProductImageUri", "ModelName", "Standby") { }

        public void SyncSetStandby(bool aValue) { Sync(d => d.SetStandby(aValue)); }
        public void BeginSetStandby(bool aValue, Cb aCallback) { Begin(d => d.SetStandby(aValue), aCallback); }
        public void EndSetStandby(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncSetSourceIndex(uint aValue) { Sync(d => d.SetSourceIndex(aValue)); }

        public void SetPropertyAttributesChanged(Action aChanged) { SetPropertyChanged("Attributes", aChanged); }
        public void SetPropertyProductRoomChanged(Action aChanged) { SetPropertyChanged("ProductRoom", aChanged); }
        public void SetPropertyProductNameChanged(Action aChanged) { SetPropertyChanged("ProductName", aChanged); }
        public void SetPropertyProductImageUriChanged(Action aChanged) { SetPropertyChanged("ProductImageUri", aChanged); }
        public void SetPropertyModelNameChanged(Action aChanged) { SetPropertyChanged("ModelName", aChanged); }
        public void SetPropertyStandbyChanged(Action aChanged) { SetPropertyChanged("Standby", aChanged); }
        public string PropertyAttributes() { return iDevice.iProductAttributes; }
        public string PropertyProductRoom() { return iDevice.iProductRoom; }
        public string PropertyProductName() { return iDevice.iProductName; }
        public string PropertyProductImageUri() { return iDevice.iProductImageUri; }
        public string PropertyModelName() { return iDevice.iModelName; }
        public bool PropertyStandby() { return iDevice.iStandby; }
    }

    public interface ICpProxyPeldevioCoUkVolkano1 : ICpProxy
    {
        void SyncProductId(out string aValue);
        void SyncSoftwareVersion(out string aValue);
        void SyncMacAddress(out string aValue);
        void SyncUglyName(out string aValue);
        void SyncPcbNumbers(out string aValue);
        void SyncBootMode(out string aValue);
        void SyncSoftwareUpdate(string aUri);
    }

    /// <summary>
    /// urn:peldevio-co-uk:service:Volkano:1 (no evented properties). PcbNumbers: the boards' PCB
    /// numbers separated by spaces. BootMode: "Main" or "Fallback". SoftwareUpdate: the device
    /// fetches the image, takes the version named in it (802 if none), boots into Main and is off
    /// the network for a moment (the device lists report it removed, then added).
    /// </summary>
    public class CpProxyPeldevioCoUkVolkano1 : CpProxy, ICpProxyPeldevioCoUkVolkano1
    {
        public CpProxyPeldevioCoUkVolkano1(ICpDevice aDevice) : base(aDevice, "peldevio-co-uk", "Volkano") { }

        public void SyncProductId(out string aValue) { aValue = Sync(d => d.iProductId); }
        public void SyncSoftwareVersion(out string aValue) { aValue = Sync(d => d.iSoftwareVersion); }
        public void SyncMacAddress(out string aValue) { aValue = Sync(d => d.iMacAddress); }
        public void SyncUglyName(out string aValue) { aValue = Sync(d => d.iUglyName); }
        public void SyncPcbNumbers(out string aValue) { aValue = Sync(d => d.iPcbNumbers); }
        public void SyncBootMode(out string aValue) { aValue = Sync(d => d.iBootMode); }
        public void SyncSoftwareUpdate(string aUri) { Sync(d => d.SoftwareUpdate(aUri)); }
    }

    public interface ICpProxyPeldevioCoUkPrivacy1 : ICpProxy
    {
        void BeginSetPolicyDetails(string aDetails, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetPolicyDetails(IntPtr aAsyncHandle);

        void SetPropertyPolicyAgreedChanged(Action aChanged);
        uint PropertyPolicyAgreed();
    }

    /// <summary>
    /// urn:peldevio-co-uk:service:Privacy:1. PolicyVersion: the policy the firmware carries;
    /// PolicyAgreed: the one agreed to (0: none). SetPolicyDetails stores the details and sets
    /// PolicyAgreed to the version they name (see PolicyDetails), else to PolicyVersion.
    /// </summary>
    public class CpProxyPeldevioCoUkPrivacy1 : CpProxy, ICpProxyPeldevioCoUkPrivacy1
    {
        public CpProxyPeldevioCoUkPrivacy1(ICpDevice aDevice)
            : base(aDevice, "peldevio-co-uk", "Privacy", "PolicyAgreed") { }

        public void BeginSetPolicyDetails(string aDetails, Cb aCallback) { Begin(d => d.SetPolicyDetails(aDetails), aCallback); }
        public void EndSetPolicyDetails(IntPtr aAsyncHandle) { End(aAsyncHandle); }

        public void SetPropertyPolicyAgreedChanged(Action aChanged) { SetPropertyChanged("PolicyAgreed", aChanged); }
        public uint PropertyPolicyAgreed() { return iDevice.iPolicyAgreed; }
    }

    public interface ICpProxyAvCyretroOrgExakt2 : ICpProxy
    {
        void BeginDeviceSettings(string aDeviceId, CpProxy.CallbackAsyncComplete aCallback);
        void EndDeviceSettings(IntPtr aAsyncHandle, out string aSettings);
        void SyncReprogram(string aDeviceId, string aFileUri);
        void SyncReprogramFallback(string aDeviceId, string aFileUri);
        void SyncSet(string aDeviceId, uint aBankId, string aFileUri, bool aMute, bool aPersist);

        void SetPropertyDeviceListChanged(Action aChanged);
        void SetPropertyConnectionStatusChanged(Action aChanged);
        void SetPropertyVersionChanged(Action aChanged);
        string PropertyDeviceList();
        string PropertyConnectionStatus();
        string PropertyVersion();
    }

    /// <summary>
    /// urn:av-cyretro-org:service:Exakt:2. DeviceList: DeviceListV1 XML. DeviceSettings: the
    /// device's DeviceSettingsV1 XML (800 for an unknown id). Version: the ExaktLink version.
    /// ConnectionStatus: "Ready", "Busy" or "Error" (the last programming failed). Reprogram,
    /// ReprogramFallback and Set (bank 0 coefficients, 1 EQ) are accepted at once (801 while
    /// Busy): the status goes Busy, the device fetches the URI and records it, and after a
    /// moment the status goes Ready, or Error.
    /// </summary>
    public class CpProxyAvCyretroOrgExakt2 : CpProxy, ICpProxyAvCyretroOrgExakt2
    {
        public CpProxyAvCyretroOrgExakt2(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Exakt", "DeviceList", "ConnectionStatus", "Version") { }

        public void BeginDeviceSettings(string aDeviceId, Cb aCallback) { Begin(d => d.DeviceSettings(aDeviceId), aCallback); }
        public void EndDeviceSettings(IntPtr aAsyncHandle, out string aSettings) { aSettings = (string)End(aAsyncHandle); }
        public void SyncReprogram(string aDeviceId, string aFileUri) { Sync(d => d.ExaktReprogram(aDeviceId, aFileUri, false)); }
        public void SyncReprogramFallback(string aDeviceId, string aFileUri) { Sync(d => d.ExaktReprogram(aDeviceId, aFileUri, true)); }
        public void SyncSet(string aDeviceId, uint aBankId, string aFileUri, bool aMute, bool aPersist) { Sync(d => d.ExaktSet(aDeviceId, aBankId, aFileUri, aMute, aPersist)); }

        public void SetPropertyDeviceListChanged(Action aChanged) { SetPropertyChanged("DeviceList", aChanged); }
        public void SetPropertyConnectionStatusChanged(Action aChanged) { SetPropertyChanged("ConnectionStatus", aChanged); }
        public void SetPropertyVersionChanged(Action aChanged) { SetPropertyChanged("Version", aChanged); }
        public string PropertyDeviceList() { return iDevice.iDeviceList; }
        public string PropertyConnectionStatus() { return iDevice.iConnectionStatus; }
        public string PropertyVersion() { return iDevice.iExaktVersion; }
    }

    public interface ICpProxyPeldevioCoUkConfiguration1 : ICpProxy
    {
        void BeginSetParameter(string aTarget, string aName, string aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetParameter(IntPtr aAsyncHandle);

        void SetPropertyParameterXmlChanged(Action aChanged);
        string PropertyParameterXml();
    }

    /// <summary>
    /// urn:peldevio-co-uk:service:Configuration:1. ParameterXml: a ParameterList of Parameter
    /// elements (Target, optional Collection, Name, Type, Value, optional AllowedValueList/Value).
    /// SetParameter sets the Value of the one with that Target and Name (800 if none or not allowed).
    /// </summary>
    public class CpProxyPeldevioCoUkConfiguration1 : CpProxy, ICpProxyPeldevioCoUkConfiguration1
    {
        public CpProxyPeldevioCoUkConfiguration1(ICpDevice aDevice)
            : base(aDevice, "peldevio-co-uk", "Configuration", "ParameterXml") { }

        public void BeginSetParameter(string aTarget, string aName, string aValue, Cb aCallback) { Begin(d => d.SetParameter(aTarget, aName, aValue), aCallback); }
        public void EndSetParameter(IntPtr aAsyncHandle) { End(aAsyncHandle); }

        public void SetPropertyParameterXmlChanged(Action aChanged) { SetPropertyChanged("ParameterXml", aChanged); }
        public string PropertyParameterXml() { return iDevice.iParameterXml; }
    }

    public interface ICpProxyAvCyretroOrgVolume1 : ICpProxy
    {
        void SyncSetVolume(uint aValue);
        void SyncSetMute(bool aValue);
        void SyncMute(out bool aValue);
    }

    /// <summary>urn:av-cyretro-org:service:Volume:1. SetVolume above VolumeMax: 800.</summary>
    public class CpProxyAvCyretroOrgVolume1 : CpProxy, ICpProxyAvCyretroOrgVolume1
    {
        public CpProxyAvCyretroOrgVolume1(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Volume") { }

        public void SyncSetVolume(uint aValue) { Sync(d => d.SetVolume(aValue)); }
        public void SyncSetMute(bool aValue) { Sync(d => d.SetMute(aValue)); }
        public void SyncMute(out bool aValue) { aValue = Sync(d => d.iMute); }

    }

    public interface ICpProxyAvCyretroOrgPlaylist1 : ICpProxy
    {
        void SyncInsert(uint aAfterId, string aUri, string aMetadata, out uint aNewId);
        void SyncDeleteAll();
        void SyncPlay();
        void SyncStop();
        void SyncSetRepeat(bool aValue);
    }

    /// <summary>
    /// urn:av-cyretro-org:service:Playlist:1. Insert (after id 0: at the start) fetches the track
    /// as the device would; Play of a track that could not be fetched does not play.
    /// </summary>
    public class CpProxyAvCyretroOrgPlaylist1 : CpProxy, ICpProxyAvCyretroOrgPlaylist1
    {
        public CpProxyAvCyretroOrgPlaylist1(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Playlist") { }

        public void SyncInsert(uint aAfterId, string aUri, string aMetadata, out uint aNewId) { aNewId = Sync(d => d.Insert(aAfterId, aUri, aMetadata)); }
        public void SyncDeleteAll() { Sync(d => d.DeleteAll()); }
        public void SyncPlay() { Sync(d => d.Play()); }
        public void SyncStop() { Sync(d => d.Stop()); }
        public void SyncSetRepeat(bool aValue) { Sync(d => d.SetRepeat(aValue)); }

    }
}

namespace CpPeldevioCoUkPrivacy1
{
    /// <summary>The privacy details a program hands the Privacy service (JSON or text).</summary>
    internal static class PolicyDetails
    {
        /// <summary>The policy version the details agree to: the number after "version" or "policyVersion", or null.</summary>
        public static uint? AgreedVersion(string aDetails)
        {
            var match = Regex.Match(aDetails ?? "", "\\b(?:policy)?version\\b[\"']?\\s*[=:]\\s*[\"']?(\\d+)", RegexOptions.IgnoreCase);
            return match.Success ? UInt32.Parse(match.Groups[1].Value) : (uint?)null;
        }
    }
}
