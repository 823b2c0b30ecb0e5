/*
 * Stand-in for CyreTro.Net.ControlPoint.Proxies (the generated service proxies) on the simulated
 * devices of CyreTro.Net.Device.cs. Each proxy takes the ICpDevice, and has for every action
 * SyncX(...) and BeginX(..., callback) + EndX(handle, out ...), for every evented property
 * PropertyX() (the device's current value) and SetPropertyXChanged(Action), plus Subscribe,
 * Unsubscribe, SetPropertyChanged, SetPropertyInitialEvent and Dispose (CpProxy). A proxy for a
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
        void SyncStandby(out bool aValue);
        void BeginStandby(CpProxy.CallbackAsyncComplete aCallback);
        void EndStandby(IntPtr aAsyncHandle, out bool aValue);
        void SyncSetSourceIndex(uint aValue);
        void BeginSetSourceIndex(uint aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetSourceIndex(IntPtr aAsyncHandle);
        void SyncSourceIndex(out uint aValue);
        void BeginSourceIndex(CpProxy.CallbackAsyncComplete aCallback);
        void EndSourceIndex(IntPtr aAsyncHandle, out uint aValue);

        void SetPropertyAttributesChanged(Action aChanged);
        void SetPropertyProductRoomChanged(Action aChanged);
        void SetPropertyProductNameChanged(Action aChanged);
        void SetPropertyProductImageUriChanged(Action aChanged);
        void SetPropertyModelNameChanged(Action aChanged);
        void SetPropertyStandbyChanged(Action aChanged);
        void SetPropertySourceIndexChanged(Action aChanged);
        string PropertyAttributes();
        string PropertyProductRoom();
        string PropertyProductName();
        string PropertyProductImageUri();
        string PropertyModelName();
        bool PropertyStandby();
        uint PropertySourceIndex();
    }

    /// <summary>urn:av-cyretro-org:service:Product:1. Attributes: space-separated tokens (e.g. "Exakt peldevio.co.uk:Privacy").</summary>
    public class CpProxyAvCyretroOrgProduct1 : CpProxy, ICpProxyAvCyretroOrgProduct1
    {
        public CpProxyAvCyretroOrgProduct1(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Product", "Attributes", "ProductRoom", "ProductName", "ProductImageUri", "ModelName", "Standby", "SourceIndex") { }

        public void SyncSetStandby(bool aValue) { Sync(d => d.SetStandby(aValue)); }
        public void BeginSetStandby(bool aValue, Cb aCallback) { Begin(d => d.SetStandby(aValue), aCallback); }
        public void EndSetStandby(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncStandby(out bool aValue) { aValue = Sync(d => d.iStandby); }
        public void BeginStandby(Cb aCallback) { Begin(d => d.iStandby, aCallback); }
        public void EndStandby(IntPtr aAsyncHandle, out bool aValue) { aValue = (bool)End(aAsyncHandle); }
        public void SyncSetSourceIndex(uint aValue) { Sync(d => d.SetSourceIndex(aValue)); }
        public void BeginSetSourceIndex(uint aValue, Cb aCallback) { Begin(d => d.SetSourceIndex(aValue), aCallback); }
        public void EndSetSourceIndex(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncSourceIndex(out uint aValue) { aValue = Sync(d => d.iSourceIndex); }
        public void BeginSourceIndex(Cb aCallback) { Begin(d => d.iSourceIndex, aCallback); }
        public void EndSourceIndex(IntPtr aAsyncHandle, out uint aValue) { aValue = (uint)End(aAsyncHandle); }

        public void SetPropertyAttributesChanged(Action aChanged) { SetPropertyChanged("Attributes", aChanged); }
        public void SetPropertyProductRoomChanged(Action aChanged) { SetPropertyChanged("ProductRoom", aChanged); }
        public void SetPropertyProductNameChanged(Action aChanged) { SetPropertyChanged("ProductName", aChanged); }
        public void SetPropertyProductImageUriChanged(Action aChanged) { SetPropertyChanged("ProductImageUri", aChanged); }
        public void SetPropertyModelNameChanged(Action aChanged) { SetPropertyChanged("ModelName", aChanged); }
        public void SetPropertyStandbyChanged(Action aChanged) { SetPropertyChanged("Standby", aChanged); }
        public void SetPropertySourceIndexChanged(Action aChanged) { SetPropertyChanged("SourceIndex", aChanged); }
        public string PropertyAttributes() { return iDevice.iProductAttributes; }
        public string PropertyProductRoom() { return iDevice.iProductRoom; }
        public string PropertyProductName() { return iDevice.iProductName; }
        public string PropertyProductImageUri() { return iDevice.iProductImageUri; }
        public string PropertyModelName() { return iDevice.iModelName; }
        public bool PropertyStandby() { return iDevice.iStandby; }
        public uint PropertySourceIndex() { return iDevice.iSourceIndex; }
    }

    public interface ICpProxyPeldevioCoUkVolkano1 : ICpProxy
    {
        void SyncProductId(out string aValue);
        void BeginProductId(CpProxy.CallbackAsyncComplete aCallback);
        void EndProductId(IntPtr aAsyncHandle, out string aValue);
        void SyncSoftwareVersion(out string aValue);
        void BeginSoftwareVersion(CpProxy.CallbackAsyncComplete aCallback);
        void EndSoftwareVersion(IntPtr aAsyncHandle, out string aValue);
        void SyncMacAddress(out string aValue);
        void BeginMacAddress(CpProxy.CallbackAsyncComplete aCallback);
        void EndMacAddress(IntPtr aAsyncHandle, out string aValue);
        void SyncUglyName(out string aValue);
        void BeginUglyName(CpProxy.CallbackAsyncComplete aCallback);
        void EndUglyName(IntPtr aAsyncHandle, out string aValue);
        void SyncPcbNumbers(out string aValue);
        void BeginPcbNumbers(CpProxy.CallbackAsyncComplete aCallback);
        void EndPcbNumbers(IntPtr aAsyncHandle, out string aValue);
        void SyncBootMode(out string aValue);
        void BeginBootMode(CpProxy.CallbackAsyncComplete aCallback);
        void EndBootMode(IntPtr aAsyncHandle, out string aValue);
        void SyncSoftwareUpdate(string aUri);
        void BeginSoftwareUpdate(string aUri, CpProxy.CallbackAsyncComplete aCallback);
        void EndSoftwareUpdate(IntPtr aAsyncHandle);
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
        public void BeginProductId(Cb aCallback) { Begin(d => d.iProductId, aCallback); }
        public void EndProductId(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }
        public void SyncSoftwareVersion(out string aValue) { aValue = Sync(d => d.iSoftwareVersion); }
        public void BeginSoftwareVersion(Cb aCallback) { Begin(d => d.iSoftwareVersion, aCallback); }
        public void EndSoftwareVersion(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }
        public void SyncMacAddress(out string aValue) { aValue = Sync(d => d.iMacAddress); }
        public void BeginMacAddress(Cb aCallback) { Begin(d => d.iMacAddress, aCallback); }
        public void EndMacAddress(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }
        public void SyncUglyName(out string aValue) { aValue = Sync(d => d.iUglyName); }
        public void BeginUglyName(Cb aCallback) { Begin(d => d.iUglyName, aCallback); }
        public void EndUglyName(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }
        public void SyncPcbNumbers(out string aValue) { aValue = Sync(d => d.iPcbNumbers); }
        public void BeginPcbNumbers(Cb aCallback) { Begin(d => d.iPcbNumbers, aCallback); }
        public void EndPcbNumbers(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }
        public void SyncBootMode(out string aValue) { aValue = Sync(d => d.iBootMode); }
        public void BeginBootMode(Cb aCallback) { Begin(d => d.iBootMode, aCallback); }
        public void EndBootMode(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }
        public void SyncSoftwareUpdate(string aUri) { Sync(d => d.SoftwareUpdate(aUri)); }
        public void BeginSoftwareUpdate(string aUri, Cb aCallback) { Begin(d => d.SoftwareUpdate(aUri), aCallback); }
        public void EndSoftwareUpdate(IntPtr aAsyncHandle) { End(aAsyncHandle); }
    }

    public interface ICpProxyPeldevioCoUkPrivacy1 : ICpProxy
    {
        void SyncSetPolicyDetails(string aDetails);
        void BeginSetPolicyDetails(string aDetails, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetPolicyDetails(IntPtr aAsyncHandle);
        void SyncPolicyAgreed(out uint aValue);
        void BeginPolicyAgreed(CpProxy.CallbackAsyncComplete aCallback);
        void EndPolicyAgreed(IntPtr aAsyncHandle, out uint aValue);

        void SetPropertyPolicyVersionChanged(Action aChanged);
        void SetPropertyPolicyAgreedChanged(Action aChanged);
        void SetPropertyPolicyDetailsChanged(Action aChanged);
        uint PropertyPolicyVersion();
        uint PropertyPolicyAgreed();
        string PropertyPolicyDetails();
    }

    /// <summary>
    /// urn:peldevio-co-uk:service:Privacy:1. PolicyVersion: the policy the firmware carries;
    /// PolicyAgreed: the one agreed to (0: none). SetPolicyDetails stores the details and sets
    /// PolicyAgreed to the version they name (see PolicyDetails), else to PolicyVersion.
    /// </summary>
    public class CpProxyPeldevioCoUkPrivacy1 : CpProxy, ICpProxyPeldevioCoUkPrivacy1
    {
        public CpProxyPeldevioCoUkPrivacy1(ICpDevice aDevice)
            : base(aDevice, "peldevio-co-uk", "Privacy", "PolicyVersion", "PolicyAgreed", "PolicyDetails") { }

        public void SyncSetPolicyDetails(string aDetails) { Sync(d => d.SetPolicyDetails(aDetails)); }
        public void BeginSetPolicyDetails(string aDetails, Cb aCallback) { Begin(d => d.SetPolicyDetails(aDetails), aCallback); }
        public void EndSetPolicyDetails(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncPolicyAgreed(out uint aValue) { aValue = Sync(d => d.iPolicyAgreed); }
        public void BeginPolicyAgreed(Cb aCallback) { Begin(d => d.iPolicyAgreed, aCallback); }
        public void EndPolicyAgreed(IntPtr aAsyncHandle, out uint aValue) { aValue = (uint)End(aAsyncHandle); }

        public void SetPropertyPolicyVersionChanged(Action aChanged) { SetPropertyChanged("PolicyVersion", aChanged); }
        public void SetPropertyPolicyAgreedChanged(Action aChanged) { SetPropertyChanged("PolicyAgreed", aChanged); }
        public void SetPropertyPolicyDetailsChanged(Action aChanged) { SetPropertyChanged("PolicyDetails", aChanged); }
        public uint PropertyPolicyVersion() { return iDevice.iPolicyVersion; }
        public uint PropertyPolicyAgreed() { return iDevice.iPolicyAgreed; }
        public string PropertyPolicyDetails() { return iDevice.iPolicyDetails; }
    }

    public interface ICpProxyAvCyretroOrgExakt2 : ICpProxy
    {
        void SyncDeviceList(out string aList);
        void BeginDeviceList(CpProxy.CallbackAsyncComplete aCallback);
        void EndDeviceList(IntPtr aAsyncHandle, out string aList);
        void SyncDeviceSettings(string aDeviceId, out string aSettings);
        void BeginDeviceSettings(string aDeviceId, CpProxy.CallbackAsyncComplete aCallback);
        void EndDeviceSettings(IntPtr aAsyncHandle, out string aSettings);
        void SyncConnectionStatus(out string aStatus);
        void BeginConnectionStatus(CpProxy.CallbackAsyncComplete aCallback);
        void EndConnectionStatus(IntPtr aAsyncHandle, out string aStatus);
        void SyncVersion(out string aVersion);
        void BeginVersion(CpProxy.CallbackAsyncComplete aCallback);
        void EndVersion(IntPtr aAsyncHandle, out string aVersion);
        void SyncReprogram(string aDeviceId, string aFileUri);
        void BeginReprogram(string aDeviceId, string aFileUri, CpProxy.CallbackAsyncComplete aCallback);
        void EndReprogram(IntPtr aAsyncHandle);
        void SyncReprogramFallback(string aDeviceId, string aFileUri);
        void BeginReprogramFallback(string aDeviceId, string aFileUri, CpProxy.CallbackAsyncComplete aCallback);
        void EndReprogramFallback(IntPtr aAsyncHandle);
        void SyncSet(string aDeviceId, uint aBankId, string aFileUri, bool aMute, bool aPersist);
        void BeginSet(string aDeviceId, uint aBankId, string aFileUri, bool aMute, bool aPersist, CpProxy.CallbackAsyncComplete aCallback);
        void EndSet(IntPtr aAsyncHandle);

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

        public void SyncDeviceList(out string aList) { aList = Sync(d => d.iDeviceList); }
        public void BeginDeviceList(Cb aCallback) { Begin(d => d.iDeviceList, aCallback); }
        public void EndDeviceList(IntPtr aAsyncHandle, out string aList) { aList = (string)End(aAsyncHandle); }
        public void SyncDeviceSettings(string aDeviceId, out string aSettings) { aSettings = Sync(d => d.DeviceSettings(aDeviceId)); }
        public void BeginDeviceSettings(string aDeviceId, Cb aCallback) { Begin(d => d.DeviceSettings(aDeviceId), aCallback); }
        public void EndDeviceSettings(IntPtr aAsyncHandle, out string aSettings) { aSettings = (string)End(aAsyncHandle); }
        public void SyncConnectionStatus(out string aStatus) { aStatus = Sync(d => d.iConnectionStatus); }
        public void BeginConnectionStatus(Cb aCallback) { Begin(d => d.iConnectionStatus, aCallback); }
        public void EndConnectionStatus(IntPtr aAsyncHandle, out string aStatus) { aStatus = (string)End(aAsyncHandle); }
        public void SyncVersion(out string aVersion) { aVersion = Sync(d => d.iExaktVersion); }
        public void BeginVersion(Cb aCallback) { Begin(d => d.iExaktVersion, aCallback); }
        public void EndVersion(IntPtr aAsyncHandle, out string aVersion) { aVersion = (string)End(aAsyncHandle); }
        public void SyncReprogram(string aDeviceId, string aFileUri) { Sync(d => d.ExaktReprogram(aDeviceId, aFileUri, false)); }
        public void BeginReprogram(string aDeviceId, string aFileUri, Cb aCallback) { Begin(d => d.ExaktReprogram(aDeviceId, aFileUri, false), aCallback); }
        public void EndReprogram(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncReprogramFallback(string aDeviceId, string aFileUri) { Sync(d => d.ExaktReprogram(aDeviceId, aFileUri, true)); }
        public void BeginReprogramFallback(string aDeviceId, string aFileUri, Cb aCallback) { Begin(d => d.ExaktReprogram(aDeviceId, aFileUri, true), aCallback); }
        public void EndReprogramFallback(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncSet(string aDeviceId, uint aBankId, string aFileUri, bool aMute, bool aPersist) { Sync(d => d.ExaktSet(aDeviceId, aBankId, aFileUri, aMute, aPersist)); }
        public void BeginSet(string aDeviceId, uint aBankId, string aFileUri, bool aMute, bool aPersist, Cb aCallback) { Begin(d => d.ExaktSet(aDeviceId, aBankId, aFileUri, aMute, aPersist), aCallback); }
        public void EndSet(IntPtr aAsyncHandle) { End(aAsyncHandle); }

        public void SetPropertyDeviceListChanged(Action aChanged) { SetPropertyChanged("DeviceList", aChanged); }
        public void SetPropertyConnectionStatusChanged(Action aChanged) { SetPropertyChanged("ConnectionStatus", aChanged); }
        public void SetPropertyVersionChanged(Action aChanged) { SetPropertyChanged("Version", aChanged); }
        public string PropertyDeviceList() { return iDevice.iDeviceList; }
        public string PropertyConnectionStatus() { return iDevice.iConnectionStatus; }
        public string PropertyVersion() { return iDevice.iExaktVersion; }
    }

    public interface ICpProxyPeldevioCoUkConfiguration1 : ICpProxy
    {
        void SyncParameterXml(out string aXml);
        void BeginParameterXml(CpProxy.CallbackAsyncComplete aCallback);
        void EndParameterXml(IntPtr aAsyncHandle, out string aXml);
        void SyncSetParameter(string aTarget, string aName, string aValue);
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

        public void SyncParameterXml(out string aXml) { aXml = Sync(d => d.iParameterXml); }
        public void BeginParameterXml(Cb aCallback) { Begin(d => d.iParameterXml, aCallback); }
        public void EndParameterXml(IntPtr aAsyncHandle, out string aXml) { aXml = (string)End(aAsyncHandle); }
        public void SyncSetParameter(string aTarget, string aName, string aValue) { Sync(d => d.SetParameter(aTarget, aName, aValue)); }
        public void BeginSetParameter(string aTarget, string aName, string aValue, Cb aCallback) { Begin(d => d.SetParameter(aTarget, aName, aValue), aCallback); }
        public void EndSetParameter(IntPtr aAsyncHandle) { End(aAsyncHandle); }

        public void SetPropertyParameterXmlChanged(Action aChanged) { SetPropertyChanged("ParameterXml", aChanged); }
        public string PropertyParameterXml() { return iDevice.iParameterXml; }
    }

    public interface ICpProxyAvCyretroOrgVolume1 : ICpProxy
    {
        void SyncSetVolume(uint aValue);
        void BeginSetVolume(uint aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetVolume(IntPtr aAsyncHandle);
        void SyncVolume(out uint aValue);
        void BeginVolume(CpProxy.CallbackAsyncComplete aCallback);
        void EndVolume(IntPtr aAsyncHandle, out uint aValue);
        void SyncSetMute(bool aValue);
        void BeginSetMute(bool aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetMute(IntPtr aAsyncHandle);
        void SyncMute(out bool aValue);
        void BeginMute(CpProxy.CallbackAsyncComplete aCallback);
        void EndMute(IntPtr aAsyncHandle, out bool aValue);

        void SetPropertyVolumeChanged(Action aChanged);
        void SetPropertyMuteChanged(Action aChanged);
        void SetPropertyVolumeMaxChanged(Action aChanged);
        uint PropertyVolume();
        bool PropertyMute();
        uint PropertyVolumeMax();
    }

    /// <summary>urn:av-cyretro-org:service:Volume:1. SetVolume above VolumeMax: 800.</summary>
    public class CpProxyAvCyretroOrgVolume1 : CpProxy, ICpProxyAvCyretroOrgVolume1
    {
        public CpProxyAvCyretroOrgVolume1(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Volume", "Volume", "Mute", "VolumeMax") { }

        public void SyncSetVolume(uint aValue) { Sync(d => d.SetVolume(aValue)); }
        public void BeginSetVolume(uint aValue, Cb aCallback) { Begin(d => d.SetVolume(aValue), aCallback); }
        public void EndSetVolume(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncVolume(out uint aValue) { aValue = Sync(d => d.iVolume); }
        public void BeginVolume(Cb aCallback) { Begin(d => d.iVolume, aCallback); }
        public void EndVolume(IntPtr aAsyncHandle, out uint aValue) { aValue = (uint)End(aAsyncHandle); }
        public void SyncSetMute(bool aValue) { Sync(d => d.SetMute(aValue)); }
        public void BeginSetMute(bool aValue, Cb aCallback) { Begin(d => d.SetMute(aValue), aCallback); }
        public void EndSetMute(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncMute(out bool aValue) { aValue = Sync(d => d.iMute); }
        public void BeginMute(Cb aCallback) { Begin(d => d.iMute, aCallback); }
        public void EndMute(IntPtr aAsyncHandle, out bool aValue) { aValue = (bool)End(aAsyncHandle); }

        public void SetPropertyVolumeChanged(Action aChanged) { SetPropertyChanged("Volume", aChanged); }
        public void SetPropertyMuteChanged(Action aChanged) { SetPropertyChanged("Mute", aChanged); }
        public void SetPropertyVolumeMaxChanged(Action aChanged) { SetPropertyChanged("VolumeMax", aChanged); }
        public uint PropertyVolume() { return iDevice.iVolume; }
        public bool PropertyMute() { return iDevice.iMute; }
        public uint PropertyVolumeMax() { return iDevice.iVolumeMax; }
    }

    public interface ICpProxyAvCyretroOrgPlaylist1 : ICpProxy
    {
        void SyncInsert(uint aAfterId, string aUri, string aMetadata, out uint aNewId);
        void BeginInsert(uint aAfterId, string aUri, string aMetadata, CpProxy.CallbackAsyncComplete aCallback);
        void EndInsert(IntPtr aAsyncHandle, out uint aNewId);
        void SyncDeleteAll();
        void BeginDeleteAll(CpProxy.CallbackAsyncComplete aCallback);
        void EndDeleteAll(IntPtr aAsyncHandle);
        void SyncPlay();
        void BeginPlay(CpProxy.CallbackAsyncComplete aCallback);
        void EndPlay(IntPtr aAsyncHandle);
        void SyncStop();
        void BeginStop(CpProxy.CallbackAsyncComplete aCallback);
        void EndStop(IntPtr aAsyncHandle);
        void SyncSetRepeat(bool aValue);
        void BeginSetRepeat(bool aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetRepeat(IntPtr aAsyncHandle);
        void SyncSetShuffle(bool aValue);
        void BeginSetShuffle(bool aValue, CpProxy.CallbackAsyncComplete aCallback);
        void EndSetShuffle(IntPtr aAsyncHandle);
        void SyncTransportState(out string aValue);
        void BeginTransportState(CpProxy.CallbackAsyncComplete aCallback);
        void EndTransportState(IntPtr aAsyncHandle, out string aValue);

        void SetPropertyTransportStateChanged(Action aChanged);
        void SetPropertyIdChanged(Action aChanged);
        void SetPropertyRepeatChanged(Action aChanged);
        void SetPropertyShuffleChanged(Action aChanged);
        string PropertyTransportState();
        uint PropertyId();
        bool PropertyRepeat();
        bool PropertyShuffle();
    }

    /// <summary>
    /// urn:av-cyretro-org:service:Playlist:1. Insert (after id 0: at the start) fetches the track
    /// as the device would. TransportState: "Playing" or "Stopped" (Play of a track that could not
    /// be fetched stays "Stopped"). Id: the current track (0: none).
    /// </summary>
    public class CpProxyAvCyretroOrgPlaylist1 : CpProxy, ICpProxyAvCyretroOrgPlaylist1
    {
        public CpProxyAvCyretroOrgPlaylist1(ICpDevice aDevice)
            : base(aDevice, "av-cyretro-org", "Playlist", "TransportState", "Id", "Repeat", "Shuffle") { }

        public void SyncInsert(uint aAfterId, string aUri, string aMetadata, out uint aNewId) { aNewId = Sync(d => d.Insert(aAfterId, aUri, aMetadata)); }
        public void BeginInsert(uint aAfterId, string aUri, string aMetadata, Cb aCallback) { Begin(d => d.Insert(aAfterId, aUri, aMetadata), aCallback); }
        public void EndInsert(IntPtr aAsyncHandle, out uint aNewId) { aNewId = (uint)End(aAsyncHandle); }
        public void SyncDeleteAll() { Sync(d => d.DeleteAll()); }
        public void BeginDeleteAll(Cb aCallback) { Begin(d => d.DeleteAll(), aCallback); }
        public void EndDeleteAll(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncPlay() { Sync(d => d.Play()); }
        public void BeginPlay(Cb aCallback) { Begin(d => d.Play(), aCallback); }
        public void EndPlay(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncStop() { Sync(d => d.Stop()); }
        public void BeginStop(Cb aCallback) { Begin(d => d.Stop(), aCallback); }
        public void EndStop(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncSetRepeat(bool aValue) { Sync(d => d.SetRepeat(aValue)); }
        public void BeginSetRepeat(bool aValue, Cb aCallback) { Begin(d => d.SetRepeat(aValue), aCallback); }
        public void EndSetRepeat(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncSetShuffle(bool aValue) { Sync(d => d.SetShuffle(aValue)); }
        public void BeginSetShuffle(bool aValue, Cb aCallback) { Begin(d => d.SetShuffle(aValue), aCallback); }
        public void EndSetShuffle(IntPtr aAsyncHandle) { End(aAsyncHandle); }
        public void SyncTransportState(out string aValue) { aValue = Sync(d => d.iTransportState); }
        public void BeginTransportState(Cb aCallback) { Begin(d => d.iTransportState, aCallback); }
        public void EndTransportState(IntPtr aAsyncHandle, out string aValue) { aValue = (string)End(aAsyncHandle); }

        public void SetPropertyTransportStateChanged(Action aChanged) { SetPropertyChanged("TransportState", aChanged); }
        public void SetPropertyIdChanged(Action aChanged) { SetPropertyChanged("Id", aChanged); }
        public void SetPropertyRepeatChanged(Action aChanged) { SetPropertyChanged("Repeat", aChanged); }
        public void SetPropertyShuffleChanged(Action aChanged) { SetPropertyChanged("Shuffle", aChanged); }
        public string PropertyTransportState() { return iDevice.iTransportState; }
        public uint PropertyId() { return iDevice.iId; }
        public bool PropertyRepeat() { return iDevice.iRepeat; }
        public bool PropertyShuffle() { return iDevice.iShuffle; }
    }
}

namespace CpPeldevioCoUkPrivacy1
{
    /// <summary>The privacy details a program hands the Privacy service (JSON or text).</summary>
    public static class PolicyDetails
    {
        /// <summary>The policy version the details agree to: the number after "version" or "policyVersion", or null.</summary>
        public static uint? AgreedVersion(string aDetails)
        {
            var match = Regex.Match(aDetails ?? "", "\\b(?:policy)?version\\b[\"']?\\s*[=:]\\s*[\"']?(\\d+)", RegexOptions.IgnoreCase);
            return match.Success ? UInt32.Parse(match.Groups[1].Value) : (uint?)null;
        }
    }
}
